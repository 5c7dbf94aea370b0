/*
 * Runs a co-op run's day, prep, night and morning loop on the server and mirrors its state to
 * clients through network variables. Update advances phases from a pausable simulation clock,
 * tracks whether the vehicle sits inside the base, and banks unloaded cargo. Scrap either fills a
 * shop bank in legacy mode or becomes crew-level progress that opens upgrade drafts. While a draft
 * waits for a pick, ChoicePause freezes simulation time and Unity's time scale. Clients ask for
 * actions through server RPCs, and the server answers with news and effects RPCs.
 */
using System;
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    // Server-authoritative day/night loop, home base, and upgrades.
    public sealed partial class GameCycle : NetworkBehaviour
    {
        public const int RaidBursts = 15;

        /// <summary>
        /// Set once per day so the dusk news fires a single time; every day start and morning clear
        /// it.
        /// </summary>
        bool _duskAnnounced;
        /// <summary>
        /// Time.time before which arriving home sends no Home news; ServerStartRun sets it three
        /// seconds ahead, so the vehicle starting at base does not announce itself.
        /// </summary>
        float _quietUntil;
        int _dayRustKills;
        /// <summary>
        /// Per-day counters, summed into Summary at morning and then zeroed; _previousDayScrap
        /// keeps the last day's scrap for comparison.
        /// </summary>
        int _dayScrap;
        int _dayLost;
        int _previousDayScrap;
        /// <summary>
        /// True while this component has forced Time.timeScale to zero; _previousTimeScale holds
        /// the value to put back.
        /// </summary>
        bool _ownsTimeScale;
        float _previousTimeScale = 1f;

        public static GameCycle Instance { get; private set; }
        public static event Action<string, Color> Announced;
        public static event Action<News, string, Color> NewsAnnounced;
        public static event Action<int, UpgradeId, int> Purchased;

        /// <summary>
        /// Clears static state at subsystem registration, so an instance or handlers from an
        /// earlier play session do not carry over when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Instance = null;
            Announced = null;
            NewsAnnounced = null;
            Purchased = null;
        }

        public enum News : byte { DayStarted, Dusk, NightHome, NightAway, Home, Unloaded, Morning, Upgraded, CargoFull, Booster, Prep, Event, EventOver, LevelReady }

        public readonly NetworkVariable<CyclePhase> Phase = new NetworkVariable<CyclePhase>(CyclePhase.Day);
        public readonly NetworkVariable<int> Day = new NetworkVariable<int>(1);
        public readonly NetworkVariable<int> RaidWave = new NetworkVariable<int>();
        public readonly NetworkVariable<double> PhaseStartedAt = new NetworkVariable<double>();
        public readonly NetworkVariable<float> PhaseDuration = new NetworkVariable<float>(CycleClock.DayDuration);
        public readonly NetworkVariable<bool> VehicleHome = new NetworkVariable<bool>(true);
        public readonly NetworkVariable<int> Scrap = new NetworkVariable<int>();
        public readonly NetworkVariable<ulong> UpgradeBits = new NetworkVariable<ulong>();
        public readonly NetworkVariable<bool> LegacyUpgrades = new NetworkVariable<bool>();
        public readonly NetworkVariable<int> CrewLevel = new NetworkVariable<int>();
        public readonly NetworkVariable<int> CollectedScrap = new NetworkVariable<int>();
        public readonly NetworkVariable<int> ProgressUnits = new NetworkVariable<int>();
        /// <summary>
        /// UpgradeDraft.None lies outside the 0–11 upgrade id range, so ServerTryChooseUpgrade rejects
        /// such a slot.
        /// </summary>
        public readonly NetworkVariable<UpgradeDraft> Draft = new NetworkVariable<UpgradeDraft>(new UpgradeDraft(0));
        public readonly NetworkVariable<SimulationPause> ChoicePause = new NetworkVariable<SimulationPause>();
        public readonly NetworkVariable<RunEndReason> EndReason = new NetworkVariable<RunEndReason>();
        public readonly NetworkVariable<double> RunStartedAt = new NetworkVariable<double>();
        public readonly NetworkVariable<float> FinalTime = new NetworkVariable<float>();
        public readonly NetworkVariable<int> NightKills = new NetworkVariable<int>();
        public readonly NetworkVariable<int> TotalScrap = new NetworkVariable<int>();
        public readonly NetworkVariable<WeatherKind> Weather = new NetworkVariable<WeatherKind>();
        public readonly NetworkVariable<byte> Variant = new NetworkVariable<byte>();
        public readonly NetworkVariable<DayEventKind> ActiveEvent = new NetworkVariable<DayEventKind>();
        public readonly NetworkVariable<Vector3> EventPosition = new NetworkVariable<Vector3>();
        public readonly NetworkVariable<DaySummary> Summary = new NetworkVariable<DaySummary>();

        public float DayDuration { get; set; } = CycleClock.DayDuration;
        public float NightDuration { get; set; } = CycleClock.NightDuration;
        public float MorningDuration { get; set; } = CycleClock.MorningDuration;
        public float PrepDuration { get; set; } = CycleClock.PrepDuration;
        public int Seed { get; private set; }
        public bool IsRunOver => Phase.Value == CyclePhase.GameOver;
        public bool IsNight => Phase.Value == CyclePhase.Night;
        public bool IsPrep => Phase.Value == CyclePhase.Prep;
        public bool BaseDefense => IsNight && VehicleHome.Value;
        public bool ShopOpen => LegacyUpgrades.Value && VehicleHome.Value &&
            (Phase.Value == CyclePhase.Day || Phase.Value == CyclePhase.Prep || Phase.Value == CyclePhase.Morning);
        public bool UsesLevelChoices => !LegacyUpgrades.Value;
        public bool ChoicesOpen => UsesLevelChoices && (Phase.Value == CyclePhase.Day || Phase.Value == CyclePhase.Morning);
        public bool ChoosingUpgrade => ChoicePause.Value.Paused;
        public static bool GameplayPaused => Instance != null && Instance.IsSpawned && Instance.ChoosingUpgrade;
        /// <summary>
        /// Each crew level earns one pick. Example: crew level 5 with 3 counted upgrade levels
        /// leaves 2 pending. Legacy mode never has pending picks.
        /// </summary>
        public int PendingChoices =>
            UsesLevelChoices ? Mathf.Max(0, CrewLevel.Value - UpgradeCount) : 0;
        /// <summary>
        /// Crew level is capped at 260; at the cap nothing remains to collect and progress reads as
        /// full.
        /// </summary>
        public int ScrapToNextLevel =>
            CrewLevel.Value < DraftProgression.MaxCrewLevel
                ? DraftProgression.RemainingScrap(ProgressUnits.Value, CrewLevel.Value + 1, Level(UpgradeId.Storage))
                : 0;
        /// <summary>
        /// ProgressUnits is kept at ten times scrap scale, so the next level needs Cost(level + 1)
        /// * 10 units, matching ServerOnScrapCollected.
        /// </summary>
        public float LevelProgress01 => CrewLevel.Value < DraftProgression.MaxCrewLevel
            ? Mathf.Clamp01(ProgressUnits.Value / (float)(DraftProgression.Cost(CrewLevel.Value + 1) *
                DraftProgression.UnitsPerScrap))
            : 1f;
        public bool VehicleParked => VehicleHome.Value && (IsNight || IsPrep);
        public bool IsDusk => Phase.Value == CyclePhase.Day && CycleClock.IsDusk(PhaseRemaining);
        double RealNow => NetworkManager == null ? 0d : NetworkManager.ServerTime.Time;
        /// <summary>
        /// Derived from the real server clock through the pause record, so it stops advancing while
        /// a choice is open.
        /// </summary>
        public double SimulationTime => ChoicePause.Value.TimeAt(RealNow);
        double Now => SimulationTime;

        // Every gameplay object shares this timeline, so freezing it pauses
        // progression, AI, environment, and loot in one place.
        public static double TimeFor(NetworkManager network)
        {
            if (Instance != null && Instance.IsSpawned) return Instance.SimulationTime;
            // Before a cycle instance spawns, callers fall back to the raw server clock.
            return network == null ? 0d : network.ServerTime.Time;
        }

        void Update()
        {
            // Only the server drives phases, and nothing advances while a draft pause is open.
            if (!IsServer || !IsSpawned || IsRunOver || ChoosingUpgrade) return;
            var vehicle = VehicleController.Active;
            if (vehicle != null) UpdateHome(vehicle);
            switch (Phase.Value)
            {
                case CyclePhase.Day:
                    // Dusk news is skipped for days of 31 seconds or less, and its first argument
                    // tells clients whether the vehicle is home.
                    if (!_duskAnnounced && IsDusk && PhaseDuration.Value > CycleClock.DuskDuration + 1f) { _duskAnnounced = true; NewsRpc(News.Dusk, VehicleHome.Value ? 1 : 0, 0, 0); }
                    if (PhaseRemaining <= 0f) ServerEndDay();
                    break;
                case CyclePhase.Prep:
                    if (PhaseRemaining <= 0f) ServerBeginNight();
                    break;
                case CyclePhase.Night:
                    if (PhaseRemaining <= 0f) ServerBeginMorning();
                    break;
                case CyclePhase.Morning:
                    // Morning ends early as soon as the vehicle leaves base.
                    if (!VehicleHome.Value || PhaseRemaining <= 0f) ServerBeginDay();
                    break;
            }
        }

        void UpdateHome(VehicleController vehicle)
        {
            var distance = BaseLayout.Distance(vehicle.transform.position);
            // The thresholds differ so the flag does not flicker at the edge. Example: at distance
            // 12.0 a vehicle already home stays home, while one outside stays outside until it
            // gets under 11.5.
            var home = VehicleHome.Value ? distance < BaseLayout.LeaveRadius : distance < BaseLayout.HomeRadius;
            var arrived = false;
            if (home != VehicleHome.Value)
            {
                VehicleHome.Value = home;
                arrived = home;
            }
            // Cargo is only banked while home, and not once the vehicle's systems report game
            // over.
            if (!home || vehicle.Systems.IsGameOver) return;
            // Cargo unloads only in legacy mode, scaled by the Storage bonus and rounded. In level
            // mode scrap goes through ServerOnScrapCollected instead.
            var unloaded = LegacyUpgrades.Value && vehicle.Systems.Scrap.Value > 0 ? vehicle.Systems.ServerTakeCargo() : 0;
            if (unloaded > 0) unloaded = Mathf.RoundToInt(unloaded * UpgradeCatalog.StorageBonus(Level(UpgradeId.Storage)));
            Scrap.Value += unloaded;
            TotalScrap.Value += unloaded;
            _dayScrap += unloaded;
            // An arrival sends Home news, which carries the unloaded amount. Otherwise any unload
            // while parked sends Unloaded news.
            if (arrived && Time.time >= _quietUntil) NewsRpc(News.Home, IsNight ? 1 : 0, unloaded, 0);
            else if (unloaded > 0) NewsRpc(News.Unloaded, unloaded, 0, 0);
            if (unloaded > 0) UnloadFxRpc(vehicle.transform.position);
        }

        void SetPhase(CyclePhase phase, float duration)
        {
            // The phase is written before SyncChoicePause because ChoicesOpen depends on it.
            PhaseStartedAt.Value = Now;
            PhaseDuration.Value = duration;
            Phase.Value = phase;
            SyncChoicePause();
        }

        public float PhaseElapsed =>
            IsSpawned ? Mathf.Max(0f, (float)(Now - PhaseStartedAt.Value)) : 0f;
        /// <summary>
        /// Phase time is read from the simulation clock, so a draft pause also stops the countdown.
        /// </summary>
        public float PhaseRemaining => Mathf.Max(0f, PhaseDuration.Value - PhaseElapsed);
        public float RunSeconds => IsRunOver ? FinalTime.Value :
            (IsSpawned ? Mathf.Max(0f, (float)(Now - RunStartedAt.Value)) : 0f);
        public float Darkness => CycleClock.Darkness(Phase.Value, PhaseElapsed, PhaseDuration.Value);
        public int Level(UpgradeId id) => UpgradeCatalog.Unpack(UpgradeBits.Value, id);

        public int UpgradeCount
        {
            get
            {
                var total = 0;
                // Counts levels of ids 0–11. In level mode only draft-eligible ids count, so
                // PendingChoices compares crew level with picks that came from drafts.
                for (byte i = 0; i < UpgradeCatalog.Count; i++)
                {
                    var id = (UpgradeId)i;
                    if (LegacyUpgrades.Value || DraftProgression.IsEligible(id)) total += Level(id);
                }
                return total;
            }
        }

        public static int LevelOf(UpgradeId id) =>
            Instance != null && Instance.IsSpawned ? Instance.Level(id) : 0;

        public override void OnNetworkSpawn()
        {
            Instance = this;
            // Hooked before the run starts so the pause set during ServerStartRun reaches
            // ApplyTimeScale.
            ChoicePause.OnValueChanged += OnPauseChanged;
            if (IsServer) ServerStartRun();
            // Applies the current synced pause directly instead of waiting for a change event.
            ApplyTimeScale();
        }

        public override void OnNetworkDespawn()
        {
            ChoicePause.OnValueChanged -= OnPauseChanged;
            // Despawn and OnDestroy both restore; the second call does nothing because ownership
            // has already been released.
            RestoreTimeScale();
            if (Instance == this) Instance = null;
        }

        public override void OnDestroy()
        {
            RestoreTimeScale();
            base.OnDestroy();
        }

        void OnPauseChanged(SimulationPause previous, SimulationPause current) => ApplyTimeScale();

        // Netcode physics and animators follow Unity's fixed clock. Stop that
        // clock while a run choice is open, then restore the previous value.
        void ApplyTimeScale()
        {
            if (!ChoosingUpgrade)
            {
                RestoreTimeScale();
                return;
            }
            // The old scale is saved only on the first pause, so repeated pause updates do not
            // save 0 as the value to restore.
            if (!_ownsTimeScale)
            {
                _previousTimeScale = Time.timeScale;
                _ownsTimeScale = true;
            }
            Time.timeScale = 0f;
        }

        void RestoreTimeScale()
        {
            if (!_ownsTimeScale) return;
            Time.timeScale = _previousTimeScale;
            _ownsTimeScale = false;
        }

        void SyncChoicePause()
        {
            // Pauses only when choices are open, a pick is pending and the draft holds cards. The
            // record is stamped with the real clock, because simulation time is what it freezes.
            if (IsServer) ChoicePause.Value = ChoicePause.Value.Change(
                    ChoicesOpen && PendingChoices > 0 && Draft.Value.HasCards, RealNow);
        }

        public void ServerStartRun()
        {
            if (!IsServer) return;
            // The pause is cleared first so Now reads unpaused time for the timestamps below.
            ChoicePause.Value = default;
            Day.Value = 1;
            RaidWave.Value = 0;
            Scrap.Value = 0;
            UpgradeBits.Value = 0;
            LegacyUpgrades.Value = NetBootstrap.Instance != null && NetBootstrap.Instance.LegacyUpgrades;
            CollectedScrap.Value = ProgressUnits.Value = 0;
            CrewLevel.Value = 0;
            // Raising the revision makes any choice request built from an earlier draft fail its
            // revision check.
            Draft.Value = new UpgradeDraft(Draft.Value.Revision + 1);
            NightKills.Value = 0;
            TotalScrap.Value = 0;
            Summary.Value = default;
            ActiveEvent.Value = DayEventKind.None;
            // Random.Range with ints excludes the upper bound, so the seed is never zero or
            // int.MaxValue.
            Seed = UnityEngine.Random.Range(1, int.MaxValue);
            _previousDayScrap = _dayScrap = _dayLost = _dayRustKills = 0;
            EndReason.Value = RunEndReason.None;
            FinalTime.Value = 0f;
            RunStartedAt.Value = Now;
            VehicleHome.Value = true;
            _duskAnnounced = false;
            _quietUntil = Time.time + 3f;
            // The look is rolled before the news so DayStarted carries this day's weather and
            // variant.
            ApplyLook(false);
            SetPhase(CyclePhase.Day, DayDuration);
            NewsRpc(News.DayStarted, 1, (int)Weather.Value, Variant.Value);
        }
        public void ServerSetSeed(int seed)
        {
            if (!IsServer) return;
            Seed = seed;
            // Rerolls the current look from the new seed, keeping night or day.
            ApplyLook(IsNight);
        }
        void ApplyLook(bool night)
        {
            Weather.Value = DayPlan.Weather(Seed, Day.Value, night);
            Variant.Value = (byte)DayPlan.Variant(Seed, Day.Value, night);
        }

        public void ServerBeginDay()
        {
            if (!IsServer || IsRunOver) return;
            _duskAnnounced = false;
            _dayRustKills = _dayScrap = _dayLost = 0;
            ApplyLook(false);
            SetPhase(CyclePhase.Day, DayDuration);
            NewsRpc(News.DayStarted, Day.Value, (int)Weather.Value, Variant.Value);
        }

        public void ServerEndDay()
        {
            if (!IsServer || IsRunOver) return;
            // A prep phase happens only in legacy mode with the vehicle home. Otherwise day goes
            // straight to night.
            if (LegacyUpgrades.Value && VehicleHome.Value) ServerBeginPrep();
            else ServerBeginNight();
        }

        public void ServerBeginPrep()
        {
            if (!IsServer || IsRunOver) return;
            // In level-choice mode there is no prep phase, so a call jumps straight to night.
            if (UsesLevelChoices) { ServerBeginNight(); return; }
            Enemies.ServerShutDownRust();
            if (EnemyDirector.Instance != null) EnemyDirector.Instance.ServerEndEvent(false);
            SetPhase(CyclePhase.Prep, PrepDuration);
            NewsRpc(News.Prep, Mathf.RoundToInt(PrepDuration), Day.Value, 0);
        }

        public void ServerBeginNight()
        {
            if (!IsServer || IsRunOver) return;
            NightKills.Value = 0; RaidWave.Value = 0; _dayLost = 0;
            // Scrap still lying in crates is counted as lost before ServerDespawnAll removes the
            // crates. Swapping the two steps would always report zero lost.
            foreach (var crate in LootCrate.All)
                if (crate.Kind.Value == LootKind.Scrap) _dayLost += crate.Amount.Value;
            Enemies.ServerShutDownRust();
            if (EnemyDirector.Instance != null) EnemyDirector.Instance.ServerEndEvent(false);
            var vehicle = VehicleController.Active;
            if (vehicle != null) { vehicle.Harpoon.ServerResetHook(); vehicle.Systems.ServerClearBoosters(); }
            LootCrate.ServerDespawnAll();
            BoosterPickup.ServerDespawnAll();
            ApplyLook(true);
            SetPhase(CyclePhase.Night, NightDuration);
            NewsRpc(VehicleHome.Value ? News.NightHome : News.NightAway, Day.Value, (int)Weather.Value, Variant.Value);
        }

        public void ServerBeginMorning()
        {
            if (!IsServer || IsRunOver) return;
            // Morning repairs structures, services both towers, and services the vehicle only if
            // it is home.
            Enemies.ServerShatterAll();
            BaseStructure.ServerMorningRepair(0.5f);
            for (byte i = 0; i < 2; i++) { var t = BaseTower.Get((BaseTower.Weapon)i); if (t != null) t.ServerService(); }
            var vehicle = VehicleController.Active;
            if (vehicle != null && VehicleHome.Value) vehicle.Systems.ServerMorningService();
            // The snapshot is taken before the counters are zeroed and Day is incremented, so it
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
            Day.Value++;
            _duskAnnounced = false;
            if (NetBootstrap.Instance != null) NetBootstrap.Instance.ServerPrepareDay(Day.Value);
            SetPhase(CyclePhase.Morning, MorningDuration);
            // NightKills is not reset until the next night, so it still holds the past night's
            // kills here.
            NewsRpc(News.Morning, NightKills.Value, Scrap.Value, 0);
        }

        public void ServerEndRun(RunEndReason reason)
        {
            if (!IsServer || IsRunOver) return;
            EndReason.Value = reason;
            // Captured before the phase switch, because once GameOver is set RunSeconds returns
            // FinalTime.
            FinalTime.Value = RunSeconds;
            SetPhase(CyclePhase.GameOver, 0f);
        }

        public void ServerSkipPhase()
        {
            // Has no server check of its own; each called method returns early on clients.
            switch (Phase.Value)
            {
                case CyclePhase.Day: ServerEndDay(); break;
                case CyclePhase.Prep: ServerBeginNight(); break;
                case CyclePhase.Night: ServerBeginMorning(); break;
                case CyclePhase.Morning: ServerBeginDay(); break;
            }
        }

        public void ServerSetRemaining(float seconds)
        {
            // Backdates the start time. Example: a duration of 120 with seconds 30 gives a start
            // of Now minus 90, leaving 30. A value above the duration clamps to a start of Now.
            if (IsServer) PhaseStartedAt.Value = Now - Mathf.Max(0f, PhaseDuration.Value - seconds);
        }

        public void ServerAddResources(int scrap)
        {
            if (!IsServer) return;
            if (UsesLevelChoices) ServerOnScrapCollected(scrap);
            else Scrap.Value += Mathf.Max(0, scrap);
        }

        // Pickups become level progress only while their day can produce a
        // choice.
        public void ServerOnScrapCollected(int amount)
        {
            // Pickups outside day or morning, or in legacy mode, are dropped and are not counted
            // in the totals.
            if (!IsServer || !ChoicesOpen || amount <= 0) return;
            CollectedScrap.Value += amount; TotalScrap.Value += amount; _dayScrap += amount;
            // Totals keep counting at the level cap, but progress stops.
            if (CrewLevel.Value >= DraftProgression.MaxCrewLevel) return;
            // Each scrap is worth 10 units plus one per Storage level, computed in long to avoid
            // overflow. Example: Storage 2 and 5 scrap give 60 units. If the next cost is 4, 40
            // units buy one level and 20 carry over.
            var progress = ProgressUnits.Value + (long)amount * (DraftProgression.UnitsPerScrap + Level(UpgradeId.Storage));
            var levelsGained = 0;
            while (CrewLevel.Value < DraftProgression.MaxCrewLevel)
            {
                var required = DraftProgression.Cost(CrewLevel.Value + 1) * DraftProgression.UnitsPerScrap;
                if (progress < required) break;
                progress -= required;
                CrewLevel.Value++; levelsGained++;
            }
            // Leftover progress is dropped at the cap and otherwise clamped to int range.
            ProgressUnits.Value = CrewLevel.Value == DraftProgression.MaxCrewLevel
                ? 0 : (int)System.Math.Min(int.MaxValue, progress);
            // The draft is rolled before syncing the pause, since the pause needs cards to be
            // present.
            EnsureDraft(); SyncChoicePause();
            if (levelsGained > 0) NewsRpc(News.LevelReady, CrewLevel.Value, PendingChoices, 0);
        }

        // Reuse still-valid ids; only an empty draft earns a fresh revision.
        void EnsureDraft()
        {
            // Rolls only when picks are pending and the current draft is empty. Each roll takes
            // the next revision.
            if (PendingChoices > 0 && !Draft.Value.HasCards)
                Draft.Value = DraftProgression.Roll(UpgradeBits.Value, Seed, Draft.Value.Revision + 1);
        }

        [Rpc(SendTo.Server)]
        public void RequestChooseUpgradeRpc(int slot, int revision, RpcParams rpcParams = default)
        {
            // Only a human crew player's request is accepted, and that player's number is passed
            // on for the news.
            if (CrewPlayer.TryGetHuman(rpcParams.Receive.SenderClientId, out var actor))
                ServerTryChooseUpgrade(slot, revision, actor.Number.Value);
        }

        public bool ServerTryChooseUpgrade(int slot, int revision, int player = 0)
        {
            // A revision mismatch means the client was looking at an older draft, so the pick is
            // refused.
            if (!IsServer || !ChoicesOpen || PendingChoices <= 0 || revision != Draft.Value.Revision) return false;
            var raw = Draft.Value.At(slot);
            if (raw >= UpgradeCatalog.Count || !DraftProgression.IsEligible((UpgradeId)raw)) return false;
            var id = (UpgradeId)raw;
            var current = Level(id);
            if (UpgradeCatalog.IsMaxed(id, current)) return false;
            UpgradeBits.Value = UpgradeCatalog.Pack(UpgradeBits.Value, id, current + 1);
            ApplyUpgrade(id, current + 1);
            // The draft is emptied under a new revision; EnsureDraft then rolls the next one, two
            // revisions on, if more picks remain.
            Draft.Value = new UpgradeDraft(revision + 1);
            EnsureDraft(); SyncChoicePause();
            NewsRpc(News.Upgraded, (int)id, current + 1, player);
            return true;
        }

        public void ServerOnEnemyKilled(EnemyKind kind)
        {
            if (!IsServer) return;
            var vehicle = VehicleController.Active;
            if (vehicle != null) vehicle.Systems.ServerAddKill();
            // Kills at night feed NightKills. Rust kills at any other time go into the day
            // summary.
            if (Phase.Value == CyclePhase.Night) NightKills.Value++;
            else if (EnemyInfo.IsRust(kind)) _dayRustKills++;
        }

        public void ServerSetEvent(DayEventKind kind, Vector3 position, bool success = false)
        {
            if (!IsServer) return;
            var previous = ActiveEvent.Value;
            // The position updates even when the event kind has not changed, and news is sent only
            // on a change.
            EventPosition.Value = position;
            if (previous == kind) return;
            ActiveEvent.Value = kind;
            if (kind != DayEventKind.None) NewsRpc(News.Event, (int)kind, 0, 0);
            else if (previous != DayEventKind.None) NewsRpc(News.EventOver, (int)previous, success ? 1 : 0, 0);
        }

        public void ServerAnnounceCargoFull()
        {
            if (IsServer && LegacyUpgrades.Value)
                NewsRpc(News.CargoFull, VehicleController.Active != null ? VehicleController.Active.Systems.CargoCapacity : 0, 0, 0);
        }
        public void ServerAnnounceBooster(BoosterKind kind)
        {
            if (IsServer) NewsRpc(News.Booster, (int)kind, Mathf.RoundToInt(BoosterPickup.Duration(kind)), 0);
        }

        /// <summary>
        /// A crew player's workshop purchase, paid and applied by ServerTryUpgrade with the
        /// buyer's number for the news.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void RequestUpgradeRpc(UpgradeId id, RpcParams rpcParams = default)
        {
            if (CrewPlayer.TryGetHuman(rpcParams.Receive.SenderClientId, out var buyer))
                ServerTryUpgrade(id, buyer.Number.Value);
        }

        public bool ServerTryUpgrade(UpgradeId id, int buyer = 0)
        {
            // The legacy shop path, usable only while ShopOpen; ids of 12 and above are refused.
            if (!IsServer || !ShopOpen || (byte)id >= UpgradeCatalog.Count) return false;
            var current = Level(id);
            if (UpgradeCatalog.IsMaxed(id, current)) return false;
            var cost = UpgradeCatalog.Cost(id, current + 1);
            if (!cost.AffordableWith(Scrap.Value)) return false;

            // Scrap is deducted before the level is written and applied, so an upgrade is never
            // applied without payment.
            Scrap.Value -= cost.Scrap;
            UpgradeBits.Value = UpgradeCatalog.Pack(UpgradeBits.Value, id, current + 1);
            ApplyUpgrade(id, current + 1);
            NewsRpc(News.Upgraded, (int)id, current + 1, buyer);
            return true;
        }

        /// <summary>
        /// Grants only the difference between the new and previous level's maximum, so existing
        /// damage is kept rather than fully healed. Ids with no case here have no immediate effect.
        /// </summary>
        static void ApplyUpgrade(UpgradeId id, int level)
        {
            var vehicle = VehicleController.Active;
            switch (id)
            {
                case UpgradeId.Armor:
                    if (vehicle != null) vehicle.Systems.ServerRepair(UpgradeCatalog.MaxHull(level) - UpgradeCatalog.MaxHull(level - 1));
                    break;
                case UpgradeId.Boiler:
                    if (vehicle != null) vehicle.Systems.ServerRefuelTo(UpgradeCatalog.StartFuel(level));
                    break;
                case UpgradeId.Towers:
                    for (byte i = 0; i < 2; i++) { var t = BaseTower.Get((BaseTower.Weapon)i); if (t != null) t.ServerService(); }
                    break;
                case UpgradeId.Lamp:
                    BaseStructure.ServerGrowAll(StructureKind.Lamp,
                        UpgradeCatalog.LampMaxHealth(level) - UpgradeCatalog.LampMaxHealth(level - 1));
                    break;
                case UpgradeId.Walls:
                    BaseStructure.ServerGrowAll(StructureKind.Wall,
                        UpgradeCatalog.WallMaxHealth(level) - UpgradeCatalog.WallMaxHealth(level - 1));
                    break;
            }
        }

        /// <summary>
        /// The host's client id equals the server client id, so only the host passes.
        /// </summary>
        bool FromHost(RpcParams p) => p.Receive.SenderClientId == NetworkManager.ServerClientId;

        [Rpc(SendTo.Server)]
        public void RequestNightRpc(RpcParams rpcParams = default)
        {
            // Ending the day early needs the host, the vehicle at base and no open pick.
            if (!FromHost(rpcParams) || !VehicleHome.Value || ChoosingUpgrade) return;
            if (Phase.Value == CyclePhase.Day) ServerEndDay();
            else if (Phase.Value == CyclePhase.Prep) ServerBeginNight();
        }

        [Rpc(SendTo.Server)]
        public void RequestSkipPhaseRpc(RpcParams rpcParams = default)
        {
            if (FromHost(rpcParams)) ServerSkipPhase();
        }

        [Rpc(SendTo.Server)]
        public void RequestDebugResourcesRpc(RpcParams rpcParams = default)
        {
            // Grants 50 scrap through the normal routing, so in level mode it counts as pickup
            // progress.
            if (FromHost(rpcParams)) ServerAddResources(50);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void UnloadFxRpc(Vector3 at)
        {
            GameAudio.Play(Sfx.Loot, at);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Rust4, 8);
            Fx.Burst(at + Vector3.up * 1.5f, Palette.Fire6, 4);
        }

        /// <summary>
        /// Tells every peer what happened: the text and colour go to Announced and NewsAnnounced,
        /// an upgrade also reaches Purchased with its buyer, and the morning begins the sunrise.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void NewsRpc(News news, int a, int b, int c)
        {
            string text;
            Color color = Palette.Ice8;
            switch (news)
            {
                case News.DayStarted: text = $"День {a} · {DayPlan.WeatherTitle((WeatherKind)b)}"; break;
                case News.Dusk: text = a == 1 ? "Сумерки: скоро ночь" : "Сумерки: пора домой"; color = Palette.Fire6; break;
                case News.NightHome: text = $"Ночь {a}: держите оборону"; color = Palette.Ice6; break;
                case News.NightAway: text = $"Ночь {a} застала в пути!"; color = Palette.Danger3; break;
                case News.Home: text = b > 0 ? $"Дома · выгружено лома: {b}" : "Дома"; break;
                case News.Unloaded: text = $"Выгружено лома: {a}"; color = Palette.Rust4; break;
                case News.Morning: text = $"Утро · убито: {a} · лом: {b}"; color = Palette.Fire7; break;
                case News.Upgraded: text = $"{UpgradeCatalog.Title((UpgradeId)a)} · УР {b}"; color = Palette.Olive4; break;
                case News.CargoFull: text = $"Трюм полон ({a}): везите лом домой"; color = Palette.Danger3; break;
                case News.Booster: text = $"{BoosterPickup.Title((BoosterKind)a)} · {b} с"; color = Palette.Fire6; break;
                case News.Prep: text = $"Подготовка к ночи {b}: {a} с"; break;
                case News.Event: text = DayPlan.EventTitle((DayEventKind)a); color = Palette.Fire7; break;
                case News.EventOver: text = $"{DayPlan.EventTitle((DayEventKind)a)}: {(b == 1 ? "успех" : "упущено")}"; break;
                default: text = $"Уровень экипажа {a} · выбор улучшений: {b}"; color = Palette.Olive4; break;
            }
            Announced?.Invoke(text, color);
            NewsAnnounced?.Invoke(news, text, color);
            if (news == News.Upgraded) Purchased?.Invoke(c, (UpgradeId)a, b);
            if (news == News.Morning) DawnBurnFx.BeginSunrise();
        }
    }
}
