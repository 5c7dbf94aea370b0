using System.Collections.Generic;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Who is holding which handle, plus the ice on each station.
    /// Ice is tracked per station and ticked on the server only.
    /// </summary>
    public sealed class VehicleStations : NetworkBehaviour
    {
        public const ulong NoOne = ulong.MaxValue;

        // Chipping at 0.7/s thaws a fully iced station in about a second and a half.
        private const float ChipIcePerSecond = 0.7f;
        // Cold ices a station fully in about half a minute; night adds to it.
        private const float ColdIcingPerSecond = 0.03f;
        private const float NightIcingPerSecond = 0.02f;
        // Warmth thaws a fully iced station in ten seconds.
        private const float HotThawPerSecond = 0.1f;

        [SerializeField] private Transform[] sockets = new Transform[StationInfo.Count];
        private VehicleController _vehicle;

        private readonly NetworkVariable<ulong> _driver = new NetworkVariable<ulong>(NoOne);
        private readonly NetworkVariable<ulong> _gunner = new NetworkVariable<ulong>(NoOne);
        private readonly NetworkVariable<ulong> _shooter = new NetworkVariable<ulong>(NoOne);
        private readonly NetworkVariable<ulong> _collector = new NetworkVariable<ulong>(NoOne);

        private readonly NetworkVariable<float> _iceDriver = new NetworkVariable<float>();
        private readonly NetworkVariable<float> _iceGunner = new NetworkVariable<float>();
        private readonly NetworkVariable<float> _iceShooter = new NetworkVariable<float>();
        private readonly NetworkVariable<float> _iceCollector = new NetworkVariable<float>();

        private NetworkVariable<ulong>[] _occupants;
        private NetworkVariable<float>[] _ice;

        private void Awake()
        {
            _occupants = new[] { _driver, _gunner, _shooter, _collector };
            _ice = new[] { _iceDriver, _iceGunner, _iceShooter, _iceCollector };
            _vehicle = GetComponent<VehicleController>();
        }

        public ulong OccupantOf(StationId station) => _occupants[(int)station].Value;
        public bool IsOccupied(StationId station) => OccupantOf(station) != NoOne;

        public bool TryGetOccupant(StationId station, out CrewPlayer player)
        {
            return CrewPlayer.TryGet(OccupantOf(station), out player);
        }

        public bool IsBotAt(StationId station)
        {
            return TryGetOccupant(station, out var p) && p.IsBot;
        }

        public StationId StationOf(ulong crewId)
        {
            for (int i = 0; i < _occupants.Length; i++)
                if (_occupants[i].Value == crewId) return (StationId)i;
            return StationId.None;
        }

        public StationId LocalStation
        {
            get
            {
                if (!IsSpawned || CrewPlayer.Local == null) return StationId.None;
                return StationOf(CrewPlayer.Local.CrewId);
            }
        }

        public float IceOf(StationId station) => _ice[(int)station].Value;
        public bool IsFrozen(StationId station) => IceOf(station) >= 1f;
        public Transform Socket(StationId station) => sockets[(int)station];

        /// <summary>The handle nearest a world position.</summary>
        public StationId NearestStation(Vector3 position)
        {
            var best = StationId.Driver;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < sockets.Length; i++)
            {
                float d = (sockets[i].position - position).sqrMagnitude;
                if (d < bestDistance) { bestDistance = d; best = (StationId)i; }
            }
            return best;
        }

        /// <summary>
        /// Moves a player to a handle. If the handle is taken by a bot, a human
        /// mover swaps with it; a mover without a station sends the bot to the
        /// first free station, or despawns it when none is free. A human is
        /// never bumped, and a bot never bumps another bot: the request is refused.
        /// </summary>
        public void ServerHop(ulong crewId, StationId target)
        {
            if (!IsServer || target == StationId.None) return;
            var current = StationOf(crewId);
            if (current == target) return;

            var occupant = OccupantOf(target);
            if (occupant != NoOne)
            {
                if (!CrewPlayer.TryGet(occupant, out var p) || !p.IsBot) return;
                if (CrewPlayer.TryGet(crewId, out var mover) && mover.IsBot) return;
                // Swap rather than bounce them to another seat, which
                // would start the same fight at their old station one hop later.
                if (current != StationId.None) _occupants[(int)current].Value = occupant;
                else
                {
                    var free = FirstFree();
                    if (free != StationId.None) _occupants[(int)free].Value = occupant;
                    else p.NetworkObject.Despawn();
                }
            }
            else if (current != StationId.None)
            {
                _occupants[(int)current].Value = NoOne;
            }

            _occupants[(int)target].Value = crewId;
            ServerSyncDriverOwnership();
        }

        /// <summary>A human's request to hop to a station, served by <see cref="ServerHop"/>.</summary>
        [Rpc(SendTo.Server)]
        public void RequestHopRpc(StationId target, RpcParams rpcParams = default)
        {
            if (CrewPlayer.TryGetHuman(rpcParams.Receive.SenderClientId, out var mover)) ServerHop(mover.CrewId, target);
        }

        /// <summary>Seats a player at a specific station if it is free. True on success.</summary>
        public bool ServerSeat(ulong crewId, StationId station)
        {
            if (!IsServer || station == StationId.None || IsOccupied(station)) return false;
            if (StationOf(crewId) != StationId.None) return false;
            _occupants[(int)station].Value = crewId;
            ServerSyncDriverOwnership();
            return true;
        }

        /// <summary>
        /// Seats a human at the first free station, driver's seat first. With
        /// no free station, the bot at the last station it holds gives way.
        /// </summary>
        public void ServerSeatHuman(ulong crewId)
        {
            if (!IsServer || StationOf(crewId) != StationId.None) return;
            var free = FirstFree();
            if (free != StationId.None) { ServerSeat(crewId, free); return; }
            for (int i = _occupants.Length - 1; i >= 0; i--)
            {
                if (!IsBotAt((StationId)i)) continue;
                TryGetOccupant((StationId)i, out var bot);
                _occupants[i].Value = crewId;
                bot.NetworkObject.Despawn();
                ServerSyncDriverOwnership();
                return;
            }
        }

        public void ServerSeatAllHumans()
        {
            foreach (var p in new List<CrewPlayer>(CrewPlayer.All))
                if (!p.IsBot) ServerSeatHuman(p.CrewId);
        }

        public void ServerRelease(ulong crewId)
        {
            if (!IsServer) return;
            for (int i = 0; i < _occupants.Length; i++)
                if (_occupants[i].Value == crewId) _occupants[i].Value = NoOne;
            ServerSyncDriverOwnership();
        }

        public void ServerAddIce(StationId station, float amount)
        {
            if (!IsServer || station == StationId.None) return;
            var v = _ice[(int)station];
            v.Value = Mathf.Clamp01(v.Value + amount);
        }

        public void ServerClearIce()
        {
            if (!IsServer) return;
            foreach (var v in _ice) v.Value = 0f;
        }

        private StationId FirstFree()
        {
            for (int i = 0; i < _occupants.Length; i++)
                if (_occupants[i].Value == NoOne) return (StationId)i;
            return StationId.None;
        }

        private void ServerSyncDriverOwnership()
        {
            // Network ownership of the whole vehicle follows the human at the
            // wheel. A bot or an empty seat leaves it with the server.
            ulong owner = NetworkManager.ServerClientId;
            if (TryGetOccupant(StationId.Driver, out var p) && !p.IsBot) owner = p.OwnerClientId;
            if (NetworkObject.OwnerClientId != owner) NetworkObject.ChangeOwnership(owner);
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned) return;
            float dt = Time.deltaTime;
            var zone = HeatModel.Zone(_vehicle.Systems.Heat.Value);
            // At home the vehicle counts as warm.
            var cycle = GameCycle.Instance;
            if (cycle != null && cycle.VehicleHome.Value) zone = HeatZone.Hot;
            // Parked for the night, nobody can chip the ice away.
            bool parked = _vehicle.IsParkedForNight;

            for (int i = 0; i < _occupants.Length; i++)
            {
                var station = (StationId)i;
                var ice = _ice[i];

                if (zone == HeatZone.Hot)
                {
                    if (ice.Value > 0f) ice.Value = Mathf.Max(0f, ice.Value - HotThawPerSecond * dt);
                }
                else
                {
                    float rate = (zone == HeatZone.Freezing ? ColdIcingPerSecond : 0f)
                               + ((cycle != null && cycle.IsNight) ? NightIcingPerSecond : 0f);
                    if (rate > 0f) ice.Value = Mathf.Clamp01(ice.Value + rate * dt);
                }

                if (!parked && TryGetOccupant(station, out var p)
                    && p.IsHeld(CrewPlayer.Buttons.Work) && ice.Value > 0f)
                {
                    ice.Value = Mathf.Max(0f, ice.Value - ChipIcePerSecond * dt);
                }
            }
        }
    }
}
