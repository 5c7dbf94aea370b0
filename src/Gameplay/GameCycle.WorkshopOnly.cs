/*
 * Runs the server-side day and night loop and the crew's shared progression: phase clock, scrap
 * bank, upgrade levels, per-day tallies and world look. All of it lives in NetworkVariables so
 * every peer reads the same state. Update runs on the server only. It samples whether the vehicle
 * is home and, when the phase clock runs out, calls a transition: Day to Prep when home or
 * straight to Night when away, then Night to Morning to Day. Each transition resets its own slice
 * of state, restarts the clock through SetPhase and sends a News item through NewsRpc. Clients
 * only read the derived properties, which are computed from server time.
 */
using System;
using GarteTo.Audio;
using GarteTo.Combat;
using GarteTo.Core;
using GarteTo.Net;
using GarteTo.Systems;
using GarteTo.UI;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>Host/logical-world day-night and shared progression run.</summary>
    public sealed partial class GameCycle : NetworkBehaviour
    {
        public const int RaidBursts = 15;

        public readonly NetworkVariable<CyclePhase> Phase = new(CyclePhase.Day);
        public readonly NetworkVariable<int> Day = new(1);
        public readonly NetworkVariable<int> RaidWave = new(0);
        /// <summary>
        /// The clock is kept as a start stamp in server time plus a duration, so each peer derives
        /// elapsed and remaining time itself rather than receiving it every frame.
        /// </summary>
        public readonly NetworkVariable<double> PhaseStartedAt = new(0);
        public readonly NetworkVariable<float> PhaseDuration = new(120f);
        public readonly NetworkVariable<bool> VehicleHome = new(true);
        public readonly NetworkVariable<int> Scrap = new(0);
        /// <summary>
        /// Every upgrade's level is packed into this one value through UpgradeCatalog.Pack and
        /// Unpack; Level reads it back.
        /// </summary>
        public readonly NetworkVariable<ulong> UpgradeBits = new(0);
        public readonly NetworkVariable<RunEndReason> EndReason = new(RunEndReason.Active);
        public readonly NetworkVariable<double> RunStartedAt = new(0);
        public readonly NetworkVariable<float> FinalTime = new(0);
        public readonly NetworkVariable<int> NightKills = new(0);
        public readonly NetworkVariable<int> TotalScrap = new(0);
        public readonly NetworkVariable<WeatherKind> Weather = new(WeatherKind.Clear);
        public readonly NetworkVariable<byte> Variant = new(0);
        public readonly NetworkVariable<DayEventKind> ActiveEvent = new(DayEventKind.None);
        public readonly NetworkVariable<Vector3> EventPosition = new(Vector3.zero);
        public readonly NetworkVariable<DaySummary> Summary = new(default);

        /// <summary>
        /// Set when the object spawns and cleared on despawn, but only if it still points at this
        /// object.
        /// </summary>
        public static GameCycle Instance { get; private set; }

        public float DayDuration { get; set; } = 120f;
        public float NightDuration { get; set; } = 90f;
        public float MorningDuration { get; set; } = 45f;
        public float PrepDuration { get; set; } = 15f;
        /// <summary>
        /// Makes the dusk notice fire once per day; ServerStartRun, ServerBeginDay and
        /// ServerBeginMorning clear it.
        /// </summary>
        private bool _duskAnnounced;

        /// <summary>
        /// Arrivals before this Time.time value get no Home greeting; ServerStartRun sets it three
        /// seconds ahead.
        /// </summary>
        private float _quietUntil;
        /// <summary>
        /// Per-day tallies for the morning summary, zeroed at day start and at morning;
        /// _previousDayScrap carries the last finished day's scrap into the next summary.
        /// </summary>
        private int _dayRustKills, _dayScrap, _dayLost, _previousDayScrap;

        public static event Action<string, Color> Announced;
        public static event Action<News, string, Color> NewsAnnounced;

        /// <summary>
        /// Clears the static instance and events at subsystem registration, so nothing is carried
        /// over when play mode starts without a domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            Announced = null;
            NewsAnnounced = null;
            Purchased = null;
        }

        /// <summary>
        /// The run's shared world seed. Weather and sky variant are derived
        /// from this plus the day.
        /// </summary>
        public int Seed { get; private set; }

        #region Derived state

        public bool IsRunOver => Phase.Value == CyclePhase.GameOver;
        public bool IsNight => Phase.Value == CyclePhase.Night;
        public bool IsPrep => Phase.Value == CyclePhase.Prep;

        /// <summary>True when the in-base defense is underway.</summary>
        public bool BaseDefense => IsNight && VehicleHome.Value;

        /// <summary>
        /// The shop opens only when the vehicle is home and the phase is Day, Prep or Morning,
        /// never at Night or GameOver.
        /// </summary>
        public bool ShopOpen => VehicleHome.Value
            && (Phase.Value == CyclePhase.Day
                || Phase.Value == CyclePhase.Prep
                || Phase.Value == CyclePhase.Morning);

        public bool VehicleParked => VehicleHome.Value && (IsNight || IsPrep);

        /// <summary>True near the end of the day.</summary>
        public bool IsDusk => Phase.Value == CyclePhase.Day
                              && CycleClock.IsDusk(PhaseRemaining);

        /// <summary>
        /// Server time in seconds, or 0 when there is no NetworkManager.
        /// </summary>
        private double Now => NetworkManager ? NetworkManager.ServerTime.Time : 0;

        /// <summary>
        /// Clamped at zero so a stamp slightly ahead of this peer's server-time reading never gives
        /// negative elapsed time.
        /// </summary>
        public float PhaseElapsed => IsSpawned
            ? Mathf.Max(0f, (float)(Now - PhaseStartedAt.Value)) : 0f;

        /// <summary>
        /// For example, a 120 second phase that is 30 seconds in gives 90; once the time has passed
        /// it stays at 0.
        /// </summary>
        public float PhaseRemaining => Mathf.Max(0f, PhaseDuration.Value - PhaseElapsed);

        /// <summary>
        /// Once the run is over this reads the frozen FinalTime instead of the live clock.
        /// </summary>
        public float RunSeconds => IsRunOver
            ? FinalTime.Value
            : (IsSpawned ? Mathf.Max(0f, (float)(Now - RunStartedAt.Value)) : 0f);

        /// <summary>
        /// The darkness, derived from the current phase and its clock.
        /// </summary>
        public float Darkness => CycleClock.Darkness(Phase.Value, PhaseElapsed, PhaseDuration.Value);

        /// <summary>Current level of an upgrade — shared by the whole crew.</summary>
        public int Level(UpgradeId id)
        {
            return UpgradeCatalog.Unpack(UpgradeBits.Value, id);
        }

        /// <summary>Total levels bought this run, over all twelve upgrades.</summary>
        public int UpgradeCount
        {
            get
            {
                int sum = 0;
                // Sums ids 0 through 11; ServerTryUpgrade rejects ids of 12 or more with the same
                // bound.
                for (int i = 0; i < 12; i++) sum += Level((UpgradeId)i);
                return sum;
            }
        }

        /// <summary>Shared level of an upgrade, wherever the caller stands.</summary>
        public static int LevelOf(UpgradeId id)
        {
            // Returns 0 when there is no spawned instance, so callers need no null check.
            return Instance != null && Instance.IsSpawned ? Instance.Level(id) : 0;
        }

        #endregion

        #region Lifecycle

        public override void OnNetworkSpawn()
        {
            // Every peer registers the instance, but only the server starts the run.
            Instance = this;
            if (IsServer) ServerStartRun();
        }

        public override void OnNetworkDespawn()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Clients and finished runs skip the loop, so transitions only ever start on the
            // server.
            if (!IsServer || !IsSpawned || IsRunOver) return;

            // Whether the shared base is at home is sampled, not simulated.
            var vehicle = VehicleController.Active;
            // With no active vehicle, VehicleHome keeps its last value.
            if (vehicle != null) UpdateHome(vehicle);

            switch (Phase.Value)
            {
                case CyclePhase.Day:
                    // Days of 31 seconds or less never get the dusk notice.
                    if (!_duskAnnounced && IsDusk && PhaseDuration.Value > 31f)
                    {
                        _duskAnnounced = true;
                        NewsRpc(News.Dusk, VehicleHome.Value ? 1 : 0, 0, 0);
                    }
                    // The end of the day goes through ServerEndDay, which picks Prep or Night from
                    // VehicleHome.
                    if (PhaseRemaining <= 0f) ServerEndDay();
                    break;

                case CyclePhase.Prep:
                    if (PhaseRemaining <= 0f) ServerBeginNight();
                    break;

                case CyclePhase.Night:
                    if (PhaseRemaining <= 0f) ServerBeginMorning();
                    break;

                case CyclePhase.Morning:
                    // Morning ends early as soon as the vehicle leaves home, not only when its
                    // time runs out.
                    if (!VehicleHome.Value || PhaseRemaining <= 0f) ServerBeginDay();
                    break;
            }
        }

        /// <summary>
        /// Tracks whether the vehicle is home, unloads its cargo into the
        /// shared bank and greets the crew on arrival.
        /// </summary>
        private void UpdateHome(VehicleController vehicle)
        {
            // Hysteresis: the vehicle counts as arriving only inside 11.5 and as leaving only
            // beyond 12.5. At a distance of 12.0 the current state is kept either way, so the flag
            // cannot flicker at the edge.
            float distance = BaseLayout.Distance(vehicle.transform.position);
            bool atHome = VehicleHome.Value
                ? distance < 12.5f
                : distance < 11.5f;

            bool arrived = false;
            if (atHome != VehicleHome.Value)
            {
                VehicleHome.Value = atHome;
                // True only on the frame the vehicle goes from away to home.
                arrived = atHome;
            }

            // Cargo is unloaded only while home and while the vehicle's systems are not in game
            // over.
            if (!atHome || vehicle.Systems.IsGameOver) return;

            // Cargo is taken only when there is some, then scaled by the Storage bonus and
            // rounded. If the bonus were 1.25, a load of 10 would become 12.5, which RoundToInt
            // rounds to the even 12.
            int unloaded = vehicle.Systems.Scrap.Value > 0
                ? vehicle.Systems.ServerTakeCargo()
                : 0;
            if (unloaded > 0)
                unloaded = Mathf.RoundToInt(unloaded * UpgradeCatalog.StorageBonus(Level(UpgradeId.Storage)));
            // The bank, the run total and the day tally all grow by the same amount, which is 0 on
            // frames with nothing to unload.
            Scrap.Value += unloaded;
            TotalScrap.Value += unloaded;
            _dayScrap += unloaded;

            // An arrival outside the quiet window is greeted with Home, which carries the unloaded
            // amount. Otherwise a plain Unloaded notice goes out, but only if something came off.
            if (arrived && Time.time >= _quietUntil)
            {
                NewsRpc(News.Home, IsNight ? 1 : 0, unloaded, 0);
            }
            else if (unloaded > 0)
            {
                NewsRpc(News.Unloaded, unloaded, 0, 0);
            }

            if (unloaded > 0)
                UnloadFxRpc(vehicle.transform.position);
        }

        /// <summary>
        /// Restarts the phase clock at the current server time with the new duration.
        /// </summary>
        private void SetPhase(CyclePhase phase, float duration)
        {
            PhaseStartedAt.Value = Now;
            PhaseDuration.Value = duration;
            Phase.Value = phase;
        }

        #endregion

        #region Transitions

        /// <summary>
        /// Resets all shared progression and per-day tallies, rolls a fresh seed, then opens day
        /// one.
        /// </summary>
        public void ServerStartRun()
        {
            if (!IsServer) return;

            Day.Value = 1;
            RaidWave.Value = 0;
            Scrap.Value = 0;
            UpgradeBits.Value = 0;
            NightKills.Value = 0;
            TotalScrap.Value = 0;
            Summary.Value = default;
            ActiveEvent.Value = DayEventKind.None;
            // Int Range excludes the maximum, so the seed falls between 1 and int.MaxValue minus
            // 1.
            Seed = UnityEngine.Random.Range(1, int.MaxValue);
            _dayRustKills = _dayScrap = _dayLost = _previousDayScrap = 0;
            EndReason.Value = RunEndReason.Active;
            FinalTime.Value = 0f;
            RunStartedAt.Value = Now;
            VehicleHome.Value = true;
            _duskAnnounced = false;
            _quietUntil = Time.time + 3f;
            // The look is derived after the seed and Day are reset, so the DayStarted news carries
            // the new weather and variant.
            ApplyLook(false);

            SetPhase(CyclePhase.Day, DayDuration);
            NewsRpc(News.DayStarted, Day.Value, (byte)Weather.Value, Variant.Value);
        }

        /// <summary>
        /// Sets the run's shared world seed and derives the look from it.
        /// </summary>
        public void ServerSetSeed(int seed)
        {
            if (!IsServer) return;
            Seed = seed;
            // Re-derives the look for the current half of the cycle, so a seed change takes effect
            // without a transition.
            ApplyLook(IsNight);
        }

        /// <summary>Weather and sky variant, shared so everyone looks alike.</summary>
        private void ApplyLook(bool night)
        {
            Weather.Value = DayPlan.Weather(Seed, Day.Value, night);
            Variant.Value = (byte)DayPlan.Variant(Seed, Day.Value, night);
        }

        public void ServerBeginDay()
        {
            if (!IsServer || IsRunOver) return;
            _duskAnnounced = false;

            // Day is not incremented here, because ServerBeginMorning already advanced it.
            _dayRustKills = 0; _dayScrap = 0; _dayLost = 0;
            ApplyLook(false);

            SetPhase(CyclePhase.Day, DayDuration);
            NewsRpc(News.DayStarted, Day.Value, (byte)Weather.Value, Variant.Value);
        }

        /// <summary>Ends the day: a crew at home gets a countdown, one away goes straight into the night.</summary>
        public void ServerEndDay()
        {
            if (!IsServer || IsRunOver) return;

            if (VehicleHome.Value) ServerBeginPrep();
            else ServerBeginNight();
        }

        /// <summary>The countdown before a night, whether driven in or called.</summary>
        public void ServerBeginPrep()
        {
            if (!IsServer || IsRunOver) return;

            // Rust enemies are shut down and any callout is closed as a failure before the
            // countdown starts.
            Enemies.ServerShutDownRust();

            // Callouts do not outlive the day that called them.
            if (EnemyDirector.Instance != null) EnemyDirector.Instance.ServerEndEvent(false);

            SetPhase(CyclePhase.Prep, PrepDuration);
            // Announces the prep length rounded to whole seconds, along with the day number.
            NewsRpc(News.Prep, Mathf.RoundToInt(PrepDuration), Day.Value, 0);
        }

        public void ServerBeginNight()
        {
            if (!IsServer || IsRunOver) return;

            // Night kills and the raid wave restart at zero for each night.
            NightKills.Value = 0;
            RaidWave.Value = 0;
            _dayLost = 0;

            // Crates left out on the road are lost to the night.
            foreach (var crate in LootCrate.All)
                if (crate.Kind.Value == LootKind.Resources) _dayLost += crate.Amount.Value;

            Enemies.ServerShutDownRust();

            // A day event does not outlive its day.
            if (EnemyDirector.Instance != null) EnemyDirector.Instance.ServerEndEvent(false);

            var vehicle = VehicleController.Active;
            if (vehicle != null)
            {
                // The harpoon hook is reset and boosters are cleared so nothing from the day runs
                // on into the night.
                vehicle.Harpoon.ServerResetHook();
                vehicle.Systems.ServerClearBoosters();
            }

            LootCrate.ServerDespawnAll();
            BoosterPickup.ServerDespawnAll();
            ApplyLook(true);

            SetPhase(CyclePhase.Night, NightDuration);
            // The night news differs by whether the crew is home or caught away.
            NewsRpc(VehicleHome.Value ? News.NightHome : News.NightAway,
                Day.Value, (byte)Weather.Value, Variant.Value);
        }

        public void ServerBeginMorning()
        {
            if (!IsServer || IsRunOver) return;

            // Enemies are shattered and structures get a morning repair with a factor of 0.5
            // before the summary is taken.
            Enemies.ServerShatterAll();
            BaseStructure.ServerMorningRepair(0.5f);

            // Services the towers for the first two weapon values; missing towers are skipped.
            for (int i = 0; i < 2; i++)
            {
                var tower = BaseTower.Get((BaseTower.Weapon)i);
                if (tower != null) tower.ServerService();
            }

            var vehicle = VehicleController.Active;
            // The vehicle gets its morning service only if it spent the night home.
            if (vehicle != null && VehicleHome.Value) vehicle.Systems.ServerMorningService();

            // The snapshot is taken before the tallies are cleared and before Day advances, so it
            // describes the night that just ended.
            Summary.Value = new DaySummary
            {
                Day = Day.Value,
                RustKills = _dayRustKills,
                Scrap = _dayScrap,
                Lost = _dayLost,
                NightKills = NightKills.Value,
                PreviousScrap = _previousDayScrap,
                Bank = Scrap.Value,
            };
            _previousDayScrap = _dayScrap;
            _dayRustKills = _dayScrap = _dayLost = 0;
            // Day advances here, so the NetBootstrap call and the next ServerBeginDay use the new
            // day number.
            Day.Value++;
            _duskAnnounced = false;

            if (NetBootstrap.Instance != null) NetBootstrap.Instance.ServerPrepareDay(Day.Value);

            SetPhase(CyclePhase.Morning, MorningDuration);
            NewsRpc(News.Morning, NightKills.Value, Scrap.Value, 0);
        }

        public void ServerEndRun(RunEndReason reason)
        {
            if (!IsServer || IsRunOver) return;

            // FinalTime is read while the phase is not yet GameOver; after SetPhase, RunSeconds
            // would return the still-zero FinalTime.
            EndReason.Value = reason;
            FinalTime.Value = RunSeconds;
            SetPhase(CyclePhase.GameOver, 0f);
        }

        /// <summary>Host's debug lever: skip whatever phase is running.</summary>
        public void ServerSkipPhase()
        {
            // Has no server check of its own; each transition it calls checks IsServer and does
            // nothing once the run is over.
            switch (Phase.Value)
            {
                case CyclePhase.Day: ServerEndDay(); break;
                case CyclePhase.Prep: ServerBeginNight(); break;
                case CyclePhase.Night: ServerBeginMorning(); break;
                case CyclePhase.Morning: ServerBeginDay(); break;
            }
        }

        /// <summary>
        /// Debug only: set how much of the current phase remains.
        /// </summary>
        public void ServerSetRemaining(float seconds)
        {
            if (!IsServer) return;
            // Moves the start stamp back so the wanted time remains. With a duration of 120 and
            // seconds of 30, the start becomes now minus 90. Seconds above the duration restart
            // the full phase.
            PhaseStartedAt.Value = Now - Mathf.Max(0f, PhaseDuration.Value - seconds);
        }

        /// <summary>Host only: raw scrap atop the bank, for checking costs.</summary>
        public void ServerAddResources(int scrap)
        {
            if (!IsServer) return;
            // Negative amounts are clamped to zero, so this can only add.
            Scrap.Value += Mathf.Max(0, scrap);
        }

        #endregion

        #region Events

        /// <summary>An enemy fell, wherever the crew stood.</summary>
        public void ServerOnEnemyKilled(EnemyKind kind)
        {
            if (!IsServer) return;

            var vehicle = VehicleController.Active;
            // Every kill counts on the vehicle. Night kills go to NightKills, and only rust kills
            // by day go into the day tally.
            if (vehicle != null) vehicle.Systems.ServerAddKill();

            if (Phase.Value == CyclePhase.Night) NightKills.Value++;
            else if (EnemyInfo.IsRust(kind)) _dayRustKills++;
        }

        /// <summary>Flag, update or close the current callout.</summary>
        public void ServerSetEvent(DayEventKind kind, Vector3 position, bool success = false)
        {
            if (!IsServer) return;

            var previous = ActiveEvent.Value;
            // The position is updated even when the kind is unchanged, so a running callout can
            // move without any new announcement.
            EventPosition.Value = position;
            if (previous == kind) return;

            ActiveEvent.Value = kind;
            if (kind != DayEventKind.None)
            {
                // A new kind is announced even when it replaces another active kind; in that case
                // no EventOver goes out for the one replaced.
                NewsRpc(News.Event, (byte)kind, 0, 0);
            }
            else if (previous != DayEventKind.None)
            {
                NewsRpc(News.EventOver, (byte)previous, success ? 1 : 0, 0);
            }
        }

        /// <summary>Host only — the shared hold has filled.</summary>
        public void ServerAnnounceCargoFull()
        {
            if (!IsServer) return;
            // Reports the vehicle's cargo capacity, or 0 when there is no active vehicle.
            NewsRpc(News.CargoFull, VehicleController.Active != null ? VehicleController.Active.Systems.CargoCapacity : 0, 0, 0);
        }

        /// <summary>Host only — a booster has been taken.</summary>
        public void ServerAnnounceBooster(BoosterKind kind)
        {
            if (!IsServer) return;
            NewsRpc(News.Booster, (byte)kind,
                Mathf.RoundToInt(BoosterPickup.Duration(kind)), 0);
        }

        #endregion

        #region Upgrades

        /// <summary>Host only. Spends the shared bank; the upgrade is shared.</summary>
        public bool ServerTryUpgrade(UpgradeId id, int buyer = 0)
        {
            // Rejects the purchase off the server, with the shop closed, for an id outside 0 to
            // 11, at max level or when the bank is short.
            if (!IsServer || !ShopOpen || (byte)id >= 12) return false;

            int current = Level(id);
            if (UpgradeCatalog.IsMaxed(id, current)) return false;

            var cost = UpgradeCatalog.Cost(id, current + 1);
            if (!cost.AffordableWith(Scrap.Value)) return false;

            Scrap.Value -= cost.Scrap;

            // The new level is stored before ApplyUpgrade runs, and the news names the buyer index
            // it was passed.
            UpgradeBits.Value = UpgradeCatalog.Pack(UpgradeBits.Value, id, current + 1);
            ApplyUpgrade(id, current + 1);

            NewsRpc(News.Upgraded, (byte)id, current + 1, buyer);
            return true;
        }

        private static void ApplyUpgrade(UpgradeId id, int level)
        {
            var vehicle = VehicleController.Active;
            switch (id)
            {
                case UpgradeId.Armor:
                    // Armor repairs by the gain in max hull between the old and new level, so the
                    // added capacity arrives filled.
                    if (vehicle != null) vehicle.Systems.ServerRepair(UpgradeCatalog.MaxHull(level) - UpgradeCatalog.MaxHull(level - 1));
                    break;
                case UpgradeId.Boiler:
                    // Boiler refuels the vehicle to the new level's starting fuel.
                    if (vehicle != null) vehicle.Systems.ServerRefuelTo(UpgradeCatalog.StartFuel(level));
                    break;
                case UpgradeId.Towers:
                    for (int i = 0; i < 2; i++)
                    {
                        var t = BaseTower.Get((BaseTower.Weapon)i);
                        if (t != null) t.ServerService();
                    }
                    break;
                case UpgradeId.Lamp:
                    // Lamps and walls grow by the gain in max health between levels; any other id
                    // only changes the stored level.
                    BaseStructure.ServerGrowAll(StructureKind.Lamp,
                        UpgradeCatalog.LampMaxHealth(level) - UpgradeCatalog.LampMaxHealth(level - 1));
                    break;
                case UpgradeId.Walls:
                    BaseStructure.ServerGrowAll(StructureKind.Wall,
                        UpgradeCatalog.WallMaxHealth(level) - UpgradeCatalog.WallMaxHealth(level - 1));
                    break;
                default: break;
            }
        }

        #endregion

        #region RPCs

        [Rpc(SendTo.Server)]
        public void RequestNightRpc(RpcParams rpcParams = default)
        {
            // Only the host's own client may request this, and only while the vehicle is home: Day
            // moves to Prep and Prep moves to Night.
            if (!FromHost(rpcParams) || !VehicleHome.Value) return;

            if (Phase.Value == CyclePhase.Day) ServerBeginPrep();
            else if (Phase.Value == CyclePhase.Prep) ServerBeginNight();
        }

        public static event Action<int, UpgradeId, int> Purchased;

        [Rpc(SendTo.Server)]
        public void RequestSkipPhaseRpc(RpcParams rpcParams = default)
        {
            if (!FromHost(rpcParams)) return;
            ServerSkipPhase();
        }

        [Rpc(SendTo.Server)]
        public void RequestDebugResourcesRpc(RpcParams rpcParams = default)
        {
            if (!FromHost(rpcParams)) return;
            ServerAddResources(50);
        }

        /// <summary>
        /// Runs on every client and on the host: it plays the loot sound and two bursts 1.5 units
        /// above the vehicle.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void UnloadFxRpc(Vector3 at)
        {
            GameAudio.Play(Sfx.Loot, at);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Rust4, 8);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Fire6, 4);
        }

        /// <summary>
        /// True only when the sender is the server's own client, so remote clients cannot use the
        /// host requests.
        /// </summary>
        private bool FromHost(RpcParams rpcParams)
            => rpcParams.Receive.SenderClientId == NetworkManager.ServerClientId;

        /// <summary>
        /// Byte-sized kinds of notice, passed as the first argument of NewsRpc.
        /// </summary>
        public enum News : byte
        {
            DayStarted, Dusk, NightHome, NightAway, Home, Unloaded,
            Morning, Upgraded, CargoFull, Booster, Prep, Event, EventOver
        }

        #endregion
    }
}
