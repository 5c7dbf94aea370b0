using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The collector's repair console: a timing minigame that fixes the hull.
    /// The tempo and the target curve are the same for every client.
    /// 
    /// Rounds are a pure function of a network-clock start time, so everyone
    /// agrees which round is running without sending anything continuously.
    /// The collector sends one press, the server decides if it landed, one
    /// message goes back.
    /// </summary>
    public sealed class VehicleRepair : NetworkBehaviour
    {
        public readonly NetworkVariable<bool> Repairing = new NetworkVariable<bool>();
        public readonly NetworkVariable<double> StartedAt = new NetworkVariable<double>();
        public readonly NetworkVariable<int> AttemptedRound = new NetworkVariable<int>(-1);
        public readonly NetworkVariable<bool> LastSuccess = new NetworkVariable<bool>();

        private VehicleController _vehicle;
        private float _nextAttempt;
        private bool _challengeStarted;

        /// <summary>Seconds since the server started this challenge.</summary>
        public double Elapsed => Mathf.Max(0f, (float)(NetworkManager.ServerTime.Time - StartedAt.Value));
        public int Round => RepairChallenge.Round(Elapsed);
        public float Cursor => RepairChallenge.Cursor(Elapsed);
        public float Target => RepairChallenge.Target(Round);

        private void Awake()
        {
            _vehicle = GetComponent<VehicleController>();
        }

        private bool CanWork => !_vehicle.Systems.IsGameOver && !_vehicle.IsParkedForNight
                                && !_vehicle.Stations.IsFrozen(StationId.Collector);

        private void Update()
        {
            if (!IsSpawned) return;
            if (IsServer && (!CanWork || !_vehicle.Stations.IsOccupied(StationId.Collector))) ServerSetMode(false);

            var me = CrewPlayer.Local;
            if (me == null || me.Input == null || me.Input.GameplayBlocked) return;
            if (_vehicle.Stations.LocalStation != StationId.Collector || !CanWork) return;

            // The work key toggles the mode.
            if (me.Input.Work.WasPressedThisFrame())
                SetModeRpc(!Repairing.Value);

            if (Repairing.Value && (me.Input.PrimaryDown || me.Input.Action1.WasPressedThisFrame()))
                AttemptRpc(NetworkManager.ServerTime.Time);
        }

        private bool FromCollector(ulong sender)
        {
            return CrewPlayer.TryGetHuman(sender, out var p)
                && _vehicle.Stations.StationOf(p.CrewId) == StationId.Collector;
        }

        [Rpc(SendTo.Server)]
        public void SetModeRpc(bool repair, RpcParams rpcParams = default)
        {
            if (FromCollector(rpcParams.Receive.SenderClientId)) ServerSetMode(repair);
        }

        /// <summary>Server-side mode switch.</summary>
        public void ServerSetMode(bool repair)
        {
            if (!IsServer || Repairing.Value == repair || (repair && !CanWork)) return;
            // The first switch-on gets a fresh challenge; later ones keep the running round.
            if (repair && !_challengeStarted) ServerResetChallenge();
            Repairing.Value = repair;
            if (!repair) return;
            // Repairing and hooking are exclusive: entering repair mode resets the hook.
            _vehicle.Harpoon.ServerResetHook();
        }

        /// <summary>Starts the timing again from round one.</summary>
        public void ServerResetChallenge()
        {
            if (!IsServer) return;
            Repairing.Value = false;
            StartedAt.Value = NetworkManager.ServerTime.Time;
            AttemptedRound.Value = -1;
            LastSuccess.Value = false;
            // A short grace before the first attempt counts.
            _nextAttempt = Time.time + 0.2f;
            _challengeStarted = true;
        }

        [Rpc(SendTo.Server)]
        public void AttemptRpc(double at, RpcParams rpcParams = default)
        {
            if (FromCollector(rpcParams.Receive.SenderClientId)) ServerAttempt(at);
        }

        /// <summary>
        /// Server judgment. The collector's clock was sampled some tens of
        /// milliseconds before the RPC arrived; accepting a small window behind
        /// server time replaces per-client offset bookkeeping with one
        /// generous-to-fast-fingers constant. Returns whether it healed.
        /// </summary>
        public bool ServerAttempt(double at)
        {
            if (!IsServer || !Repairing.Value || !CanWork || Time.time < _nextAttempt) return false;
            double now = NetworkManager.ServerTime.Time;
            if (at < now - 0.3 || at > now + 0.05) return false;
            double elapsed = System.Math.Max(0, at - StartedAt.Value);
            int round = RepairChallenge.Round(elapsed);
            // At most one health tick per round: spamming is an RPC per keypress, not a win.
            if (round <= AttemptedRound.Value) return false;
            _nextAttempt = Time.time + RepairChallenge.AttemptCooldown;
            AttemptedRound.Value = round;
            LastSuccess.Value = RepairChallenge.Hit(elapsed);
            if (!LastSuccess.Value) return false;
            _vehicle.Systems.ServerRepair(RepairChallenge.RepairAmount);
            RepairedRpc();
            return true;
        }

        /// <summary>
        /// A bot at the collector plays the same minigame: it attempts once per
        /// round when the cursor is near the target, offset by a small
        /// per-round wobble so it does not land exactly every time.
        /// Deterministic.
        /// </summary>
        public void ServerBotTick()
        {
            if (!Repairing.Value || AttemptedRound.Value == Round) return;
            float wobble = Mathf.Sin((Round + 3) * 17.31f) * 0.09f;
            if (Mathf.Abs(Cursor - Target + wobble) < 0.03f)
                ServerAttempt(NetworkManager.ServerTime.Time);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void RepairedRpc()
        {
            GameAudio.Play(Sfx.Repair, transform.position);
            Fx.Burst(transform.position + Vector3.up * 2f, Palette.Fire6, 3);
        }
    }
}
