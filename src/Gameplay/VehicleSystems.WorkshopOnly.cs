using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The vehicle's shared state: its resources live here, and damage and home repair are
    /// server decisions. Nothing in here knows which crew member is standing where.
    /// </summary>
    public sealed class VehicleSystems : NetworkBehaviour
    {
        public readonly NetworkVariable<float> Heat = new(60f);
        public readonly NetworkVariable<int> Fuel = new(12);
        public readonly NetworkVariable<float> Hull = new(300f);
        /// <summary>Cargo loaded, not money.</summary>
        public readonly NetworkVariable<int> Scrap = new();
        public readonly NetworkVariable<double> SpeedBuffUntil = new();
        public readonly NetworkVariable<double> DamageBuffUntil = new();
        public readonly NetworkVariable<bool> Wrecked = new();
        public readonly NetworkVariable<int> Kills = new();
        public readonly NetworkVariable<int> Run = new();

        private float _nextStokeAllowed;
        private VehicleController _vehicle;

        /// <summary>
        /// True once the run is no longer active — either the vehicle wrecked, or the server
        /// declared the run over. The fire does not cool after that, and damage, boosters,
        /// repair and morning service all stop. Restarting is the only way into a live run again.
        /// </summary>
        public bool IsGameOver =>
            Wrecked.Value || (GameCycle.Instance != null && GameCycle.Instance.IsRunOver);

        const float HomeWarmPerSecond = 6f;

        /// <summary>Hull ceiling for the armor's current level — the vehicle's HP bar.</summary>
        public float MaxHull => UpgradeCatalog.MaxHull(GameCycle.LevelOf(UpgradeId.Armor));
        /// <summary>Fuel capacity for the boiler's current level — sets the Fuel gauge's cap.</summary>
        public int FuelCapacity => UpgradeCatalog.FuelCapacity(GameCycle.LevelOf(UpgradeId.Boiler));
        /// <summary>Fuel the day begins with, for the boiler's current level.</summary>
        public int StartFuel => UpgradeCatalog.StartFuel(GameCycle.LevelOf(UpgradeId.Boiler));
        /// <summary>Cargo slots for the cargo upgrade's current level.</summary>
        public int CargoCapacity => UpgradeCatalog.CargoSlots(GameCycle.LevelOf(UpgradeId.Cargo));

        /// <summary>Multiplier applied to vehicle speed while loaded.</summary>
        public float CargoSpeedMultiplier => HeatModel.CargoSpeedMultiplier(Scrap.Value, CargoCapacity);

        public bool CargoFull => Scrap.Value >= CargoCapacity;

        private double ServerNow => NetworkManager ? NetworkManager.ServerTime.Time : 0;

        public float SpeedBuffRemaining =>
            IsSpawned ? Mathf.Max(0f, (float)(SpeedBuffUntil.Value - ServerNow)) : 0f;

        public float DamageBuffRemaining =>
            IsSpawned ? Mathf.Max(0f, (float)(DamageBuffUntil.Value - ServerNow)) : 0f;

        public float SpeedBuffMultiplier => SpeedBuffRemaining > 0f ? 1f + 0.35f : 1f;

        public float WeaponDamageMultiplier => DamageBuffRemaining > 0f ? 1f + 0.50f : 1f;

        void Awake()
        {
            _vehicle = GetComponent<VehicleController>();
        }

        void Update()
        {
            if (!IsServer || !IsSpawned || IsGameOver) return;
            GameCycle cycle = GameCycle.Instance;
            if (cycle != null && cycle.VehicleHome.Value)
            {
                if (Heat.Value < 60f)
                    Heat.Value = Mathf.Min(60f, Heat.Value + HomeWarmPerSecond * Time.deltaTime);
                return;
            }

            // The fire eats faster at speed and while boosting; night and weather multiply it.
            float speed01 = _vehicle.ReplicatedSpeed / 12f;
            // feeds itself
            if (Heat.Value < 42f && Fuel.Value > 0) AutoFeedBoiler();
            float drain = HeatModel.Drain(speed01, _vehicle.NetBoosting.Value);
            if (cycle != null && cycle.IsNight) drain *= 3f;      // cold
            if (cycle != null) drain *= DayPlan.HeatDrainMultiplier(cycle.Weather.Value);
            Heat.Value = Mathf.Clamp(Heat.Value - drain * Time.deltaTime, 0f, 100f);
            if (cycle != null && cycle.IsNight && !cycle.VehicleHome.Value)
                ServerDamage(HeatModel.NightColdDamage(Heat.Value) * Time.deltaTime);
        }

        // --- server commands ------------------------------------------------

        public void ServerDamage(float amount)
        {
            if (!IsServer || amount <= 0f || IsGameOver) return;
            Hull.Value = Mathf.Max(0f, Hull.Value - amount);
            if (Hull.Value <= 0f)
            {
                Wrecked.Value = true;
                ExplodedRpc(transform.position);
                if (GameCycle.Instance != null) GameCycle.Instance.ServerEndRun(RunEndReason.VehicleLost);
            }
        }

        // Dying is big, readable from the far side of the map.
        [Rpc(SendTo.ClientsAndHost)]
        void ExplodedRpc(Vector3 at)
        {
            Fx.Explosion(at + Vector3.up, 4f);
            Fx.Explosion(at + Vector3.up * 2f + Vector3.right, 3f);
            Fx.Burst(at + Vector3.up * 1.5f, GarteTo.Core.Palette.Olive2, 14);
            Fx.Burst(at + Vector3.up * 1.5f, GarteTo.Core.Palette.Rust2, 10);
            Fx.ShakeNear(at, 4f, 0.5f);
        }

        public void ServerRepair(float amount)
        {
            if (!IsServer || amount <= 0f || IsGameOver) return;
            Hull.Value = Mathf.Min(MaxHull, Hull.Value + amount);
        }

        /// <summary>A fuel find counts three, any other find one.</summary>
        public int ServerAddLoot(LootKind kind) => ServerAddLoot(kind, kind == LootKind.Fuel ? 3 : 1);

        /// <summary>
        /// Stores a loot find, respecting the cargo bay's hard limit; overflow is lost.
        /// Returns how much actually fit.
        /// </summary>
        public int ServerAddLoot(LootKind kind, int amount)
        {
            if (!IsServer || amount <= 0) return 0;
            if (kind == LootKind.Fuel)
            {
                Fuel.Value = Mathf.Min(FuelCapacity, Fuel.Value + amount);
                return amount;
            }
            int fit = Mathf.Clamp(CargoCapacity - Scrap.Value, 0, amount);
            if (fit > 0) Scrap.Value += fit;
            return fit;
        }

        public void ServerApplyBooster(BoosterKind kind)
        {
            if (!IsServer || IsGameOver) return;
            double now = ServerNow;
            float duration = BoosterPickup.Duration(kind);
            NetworkVariable<double> until = kind == BoosterKind.Speed ? SpeedBuffUntil : DamageBuffUntil;
            until.Value = System.Math.Min(System.Math.Max(until.Value, now) + duration, now + duration * 2f);
            if (GameCycle.Instance != null) GameCycle.Instance.ServerAnnounceBooster(kind);
        }

        public void ServerClearBoosters()
        {
            if (!IsServer) return;
            SpeedBuffUntil.Value = 0d;
            DamageBuffUntil.Value = 0d;
        }

        /// <summary>Empties the cargo bay at a hub sale, returning what was loaded.</summary>
        public int ServerTakeCargo()
        {
            if (!IsServer) return 0;
            int taken = Scrap.Value;
            Scrap.Value = 0;
            return taken;
        }

        public void ServerRefuelTo(int fuel)
        {
            if (IsServer && Fuel.Value < fuel) Fuel.Value = Mathf.Min(FuelCapacity, fuel);
        }

        /// <summary>
        /// The morning service at the yard: restores hull, tops the tank up to its day-start
        /// fuel, puts heat back to at least 60, clears ice, resets weapons and the repair mode,
        /// and clears any boosters.
        /// </summary>
        public void ServerMorningService()
        {
            if (!IsServer || IsGameOver) return;
            Hull.Value = MaxHull;
            ServerRefuelTo(StartFuel);
            Heat.Value = Mathf.Max(Heat.Value, 60f);
            _vehicle.Stations.ServerClearIce();
            _vehicle.Weapons.ServerResetWeapons();
            if (_vehicle.Repair != null) _vehicle.Repair.ServerSetMode(false);
            ServerClearBoosters();
        }

        public void ServerAddKill()
        {
            if (IsServer && !IsGameOver) Kills.Value++;
        }

        /// <summary>New run.</summary>
        public void ServerResetRun()
        {
            if (!IsServer) return;
            Heat.Value = 60f;
            Fuel.Value = StartFuel;
            Hull.Value = MaxHull;
            Scrap.Value = 0;
            Kills.Value = 0;
            _nextStokeAllowed = 0f;
            Run.Value++;
            Wrecked.Value = false;
            ServerClearBoosters();
            _vehicle.Weapons.ServerResetWeapons();
            if (_vehicle.Repair != null) _vehicle.Repair.ServerResetChallenge();
        }

        /// <summary>
        /// Only the host may restart, so the sender identity is checked against the server's.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void RequestRestartRpc(RpcParams rpcParams = default)
        {
            if (rpcParams.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            if (Net.NetBootstrap.Instance != null) Net.NetBootstrap.Instance.ServerRestart();
        }

        void AutoFeedBoiler()
        {
            if (!IsServer) return;
            if (IsGameOver) return;
            if (Time.time < _nextStokeAllowed || Fuel.Value <= 0) return;
            _nextStokeAllowed = Time.time + 0.8f;
            Fuel.Value--;
            Heat.Value = Mathf.Min(100f, Heat.Value + 18f);
            StokedRpc();
        }

        /// <summary>Local feel, not state: a thud when fuel goes in, an ember kicked up out of the stack.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        void StokedRpc()
        {
            Audio.GameAudio.Play(Audio.Sfx.Boiler, transform.position);
            Fx.Burst(_vehicle.Stations.Socket(StationId.Collector).position + Vector3.up * 1.2f,
                     GarteTo.Core.Palette.Fire4, 5);
        }

        /// <summary>
        /// Clients ask the server to spend heat; a single request takes at most 8.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void ConsumeHeatRpc(float amount)
        {
            Heat.Value = Mathf.Max(0f, Heat.Value - Mathf.Clamp(amount, 0f, 8f));
        }
    }
}
