/*
 * Runs the server-side enemy spawning each frame, and stops whenever the run or the vehicle is
 * over. Update first removes enemies far from the vehicle and works out a crew multiplier, then
 * branches on the cycle phase. By day it runs the daily event, drip-feeds diggers and tops up a
 * capped stream of rust groups. By night it releases a per-kind raid tally in bursts on a clock
 * and adds hunter packs while the vehicle is out. Plans keyed by day number are rebuilt on the
 * first frame a new value is seen. Every spawn ends in Spawn, which sets an enemy's spawn-time
 * fields before spawning it on Netcode.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using GarteTo.Net;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Decides what the wasteland sends at you. Runs on the server only.
    ///
    /// Day is a steady stream of <b>one</b> kind at a time — whatever rust type the
    /// sheet unlocked that day, capped so a single group can't storm the camp on its
    /// own. Night swaps that for the raid: one fixed run of armoured forms, released
    /// fifteen in total over the phase. The caps scale with live crew.
    /// </summary>
    public sealed class EnemyDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only when it still points at this director, so
        /// destroying an older director cannot wipe a newer one.
        /// </summary>
        public static EnemyDirector Instance { get; private set; }

        /// <summary>
        /// Runs before any scene loads, so with domain reload disabled in the editor the static is
        /// not left pointing at a destroyed object from the last play session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Instance = null;

        /// <summary>
        /// Diggers still owed for the current day. UpdateDay sets this from the day's rust spec and
        /// lowers it by one per digger spawned.
        /// </summary>
        public int DiggersPending => _diggersPending;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }

        /// Clears the day and night plans so the run starts over.
        public void ServerResetRun()
        {
            // Closes any running event as a failure, which unpins its targets and tells the cycle
            // that no event is active.
            ServerEndEvent(false);
            // -1 differs from the cycle's day number, so the event, rust and raid plans are all
            // rebuilt on the next Day or Night frame.
            _eventDay = -1;
            _rustDay = -1;
            _raidNight = -1;
            _diggersPending = 0;
            // Without this, raiders left over from an earlier night would keep draining in.
            Array.Clear(_raidPending, 0, _raidPending.Length);
        }

        [SerializeField] private NetworkObject zombiePrefab;
        [SerializeField] private NetworkObject shardlingPrefab;
        [SerializeField] private NetworkObject spitterPrefab;
        [SerializeField] private NetworkObject brutePrefab;
        [SerializeField] private NetworkObject cartPrefab;
        [SerializeField] private NetworkObject walkerPrefab;
        [SerializeField] private NetworkObject welderPrefab;
        [SerializeField] private NetworkObject diggerPrefab;

        /// <summary>
        /// Any kind not listed, Zombie included, gets zombiePrefab. An unassigned prefab makes
        /// Spawn return null.
        /// </summary>
        public NetworkObject Prefab(EnemyKind kind) => kind switch
        {
            EnemyKind.Shardling => shardlingPrefab,
            EnemyKind.Spitter => spitterPrefab,
            EnemyKind.Brute => brutePrefab,
            EnemyKind.Cart => cartPrefab,
            EnemyKind.Walker => walkerPrefab,
            EnemyKind.Welder => welderPrefab,
            EnemyKind.Digger => diggerPrefab,
            _ => zombiePrefab,
        };

        /// <summary>
        /// Distance band around the vehicle for daytime groups, diggers and SpawnGroup.
        /// </summary>
        [SerializeField] private float spawnDistanceMin = 24f;
        [SerializeField] private float spawnDistanceMax = 32f;
        /// <summary>
        /// Enemies farther than this from the vehicle are removed on every server frame.
        /// </summary>
        [SerializeField] private float despawnDistance = 60f;

        /// <summary>
        /// Base cap on living raiders, scaled by the crew multiplier. For example, 52 × 1.5 gives
        /// room for 78.
        /// </summary>
        [SerializeField] private int raidMaxAlive = 52;

        /// <summary>
        /// Seconds between hunter-pack checks at night, and the cap on living non-raiders those
        /// checks respect.
        /// </summary>
        [SerializeField] private float huntInterval = 2f;
        [SerializeField] private int huntMaxAlive = 30;

        /// <summary>
        /// Upper bound only. The actual grace is the smaller of this and 15% of the night's length,
        /// so a 40 s night waits 6 s.
        /// </summary>
        public const float RaidGrace = 7f;

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Indexed by (int)EnemyKind. Holds how many of each kind are still to be released tonight.
        /// </summary>
        private readonly int[] _raidPending = new int[EnemyInfo.KindCount];
        private int _rustDay = -1;
        /// <summary>
        /// Health multiplier taken from the night's wave and applied to every raider.
        /// </summary>
        private float _raidHealth = 1f;
        private int _raidNight = -1;

        /// <summary>
        /// Time.time stamps before which the next hunter check and the next raid burst may not
        /// happen.
        /// </summary>
        private float _nextHuntAt;
        private float _nextRaidAt;

        /// <summary>Event chosen for the current day.</summary>
        DayEventKind _eventToday;

        /// <summary>
        /// Runs every frame but does nothing on clients or when the cycle or the active vehicle is
        /// missing.
        /// </summary>
        private void Update()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) return;

            var cycle = GameCycle.Instance;
            var vehicle = VehicleController.Active;
            if (cycle == null || vehicle == null) return;
            if (cycle.IsRunOver || vehicle.Systems.IsGameOver) return;

            // Culling runs before the caps are counted, so far-off enemies free their places in
            // the same frame.
            Enemies.ServerDespawnFarFrom(vehicle.transform.position, despawnDistance);

            // The player count is clamped to at least one, so an empty crew list still scales as
            // one player.
            float crew = HeatModel.EnemyCountMultiplier(Mathf.Max(1, CrewPlayer.All.Count));

            switch (cycle.Phase.Value)
            {
                case CyclePhase.Day:    UpdateDay(cycle, vehicle, crew); break;
                case CyclePhase.Night:  UpdateNight(cycle, vehicle, crew); break;
                // Clearing the raid key here makes the next Night rebuild its plan even if the day
                // number has not changed.
                default:                _raidNight = -1; break;
            }
            // A daily event that outlasts the day is still tracked, and times out, in the other phases.
            if (cycle.Phase.Value != CyclePhase.Day && _eventKind != DayEventKind.None) TrackEvent(cycle);
        }

        // --- day-keyed state ------------------------------------------------

        private RustSpec _rust;
        /// <summary>
        /// Rust groups are chosen from _rust, which is reloaded only when the day number changes.
        /// </summary>
        private int _diggersPending;
        /// <summary>
        /// Time.time before which no further digger may appear.
        /// </summary>
        private float _nextDiggerAt;
        /// <summary>
        /// Time.time before which no further rust group may spawn.
        /// </summary>
        private float _nextGroupAt;

        // --- daily event ----------------------------------------------------

        int _eventDay = -1;
        /// <summary>
        /// The event actually running. It is None when idle, unlike _eventToday, which is only the
        /// day's plan.
        /// </summary>
        private DayEventKind _eventKind;
        private float _eventAt;
        private float _eventEndsAt;
        private float _nextEventTrack;
        /// <summary>
        /// Set as soon as an event starts, so the day's planned event is started at most once, even
        /// after a manual start.
        /// </summary>
        private bool _eventDone;
        /// <summary>
        /// These flags build up across tracking ticks. An event succeeds only if at least one
        /// target was killed and none was lost.
        /// </summary>
        private bool _eventKilled;
        private bool _eventLost;
        private LootCrate _eventLoot;
        /// <summary>
        /// Starts at the spawn point, then follows the centroid of live targets, or the crate once
        /// they are gone.
        /// </summary>
        private Vector3 _eventAnchor;
        private readonly List<EnemyBase> _eventTargets = new List<EnemyBase>();

        public DayEventKind ActiveEvent => _eventKind;
        public IReadOnlyList<EnemyBase> EventTargets => _eventTargets;
        public LootCrate EventLoot => _eventLoot;

        /// <summary>
        /// Ring radius for event sites, the time limit in seconds on any event, and the radius from
        /// the origin that sites and caravans stay inside.
        /// </summary>
        const float EventSpawnDistance = 38f;
        const float EventMaxDuration = 70f;
        const float WorldEdge = 165f;

        /// <summary>
        /// Called only from the day branch. In other phases Update calls TrackEvent directly.
        /// </summary>
        void UpdateEvents(GameCycle cycle, VehicleController vehicle)
        {
            // On a new day, the event kind and its start time within the phase are looked up from
            // the cycle's seed and the day number.
            if (_eventDay != cycle.Day.Value)
            {
                _eventDay = cycle.Day.Value;
                _eventToday = DayPlan.Event(cycle.Seed, _eventDay);
                _eventAt = DayPlan.EventTime(cycle.Seed, _eventDay);
                _eventDone = false;
            }

            // While an event is running, it is only tracked; no new event can start.
            if (_eventKind != DayEventKind.None)
            {
                TrackEvent(cycle);
                return;
            }

            if (!Enabled || _eventDone || _eventToday == DayEventKind.None) return;
            // Waits until the phase clock passes the planned time, and never starts while the
            // vehicle is home or at dusk.
            if (cycle.PhaseElapsed < _eventAt || cycle.VehicleHome.Value || cycle.IsDusk) return;

            ServerStartEvent(_eventToday, vehicle);
        }

        /// Begins a named event. Spawns its encounter pinned in place; the beat ends
        /// when the encounter is cleared or its safety duration runs out.
        public void ServerStartEvent(DayEventKind kind, VehicleController vehicle)
        {
            var cycle = GameCycle.Instance;
            if (kind == DayEventKind.None || cycle == null || vehicle == null) return;

            // A previous event is closed as a failure before the new one replaces its targets.
            ServerEndEvent(false);
            _eventDone = true;

            // The current day's rust figures scale the health and loot of every event spawn.
            var rust = RustTable.Day(cycle.Day.Value);
            var anchor = EventPoint(vehicle.transform.position);
            _eventAnchor = anchor;
            switch (kind)
            {
                case DayEventKind.Caravan:
                {
                    // forward points from the site toward the vehicle. side is at right angles to
                    // it on the ground, with a random sign, and becomes the caravan heading.
                    Vector3 toVehicle = Flat(vehicle.transform.position - anchor);
                    Vector3 forward = toVehicle.normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, forward) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
                    // Keep the convoy inside the basin even at the corner bays.
                    if (Flat(anchor + side * 40f).magnitude > WorldEdge) side = -side;
                    // Caravan members carry 1.6 times the day's loot multiplier.
                    float pay = rust.Loot * 1.6f;
                    Track(Spawn(EnemyKind.Walker, anchor + side * 2.5f, health: rust.Health, loot: pay,
                        caravan: side));
                    // The walker leads at +2.5 along side. Carts trail behind it and zigzag across
                    // ortho: cart 0 sits at −1.5 side and −0.7 ortho, cart 1 at −3.9 and +0.7, and
                    // so on.
                    Vector3 ortho = Vector3.Cross(Vector3.up, side);
                    for (int i = 0; i < 5; i++)
                    {
                        Vector3 at = anchor - side * (1.5f + i * 2.4f) + ortho * ((i % 2) * 1.4f - 0.7f);
                        Track(Spawn(EnemyKind.Cart, at, health: rust.Health, loot: pay, caravan: side));
                    }
                    break;
                }
                case DayEventKind.GoldenDigger:
                    // The golden digger has 2.2 times the day's health and 3 times its loot, and
                    // wears the gold paint.
                    Track(Spawn(EnemyKind.Digger, anchor, health: rust.Health * 2.2f, loot: rust.Loot * 3f, paint: DayPlan.GoldPaint));
                    break;
                case DayEventKind.SupplyDrop:
                    // The crate and the two boosters need the bootstrap, but the guards spawn
                    // either way. Scrap is ceil(25 × loot), so 1.3 gives 33.
                    var boot = NetBootstrap.Instance;
                    if (boot != null)
                    {
                        _eventLoot = boot.ServerSpawnLoot(LootKind.Scrap, Mathf.CeilToInt(25f * rust.Loot), anchor);
                        boot.ServerSpawnBooster(BoosterKind.Speed, anchor + new Vector3(3, 0, 2));
                        boot.ServerSpawnBooster(BoosterKind.Damage, anchor + new Vector3(-3, 0, -2));
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // Three guards 120° apart on a 6-unit circle around the crate.
                        Vector3 at = anchor + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 6f;
                        Track(Spawn(EnemyKind.Walker, at, health: rust.Health, loot: rust.Loot));
                    }
                    break;
            }

            // The kind is recorded only after spawning, and the timeout starts now, 70 s ahead.
            _eventKind = kind;
            _eventEndsAt = Time.time + EventMaxDuration;
            // The third argument is false while an event is running. ServerEndEvent passes the
            // real outcome.
            cycle.ServerSetEvent(kind, anchor, false);
        }

        /// <summary>
        /// Skips null, which Spawn returns for a missing prefab. Pinning is cleared again in
        /// ServerEndEvent.
        /// </summary>
        private void Track(EnemyBase enemy)
        {
            if (enemy == null) return;
            enemy.Pinned = true;
            _eventTargets.Add(enemy);
        }

        /// Where a daily event gathers. Well clear of the base so crew can see it
        /// developing rather than being mobbed the instant the bell goes, yet close
        /// enough to choose to leave camp for.
        static Vector3 EventPoint(Vector3 from)
        {
            // Twelve random tries on a 38-unit ring, each kept only if more than 26 from the base
            // and within 165 of the origin.
            for (int i = 0; i < 12; i++)
            {
                // If none of the tries passes, the fallback moves outward from the base centre
                // along the centre-to-vehicle line.
                var p = from + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                          * Vector3.forward * EventSpawnDistance;
                p.y = 0f;
                if (BaseLayout.Distance(p) > BaseLayout.ClearRadius && p.magnitude < WorldEdge) return p;
            }
            // The fallback sits BaseLayout.Distance(from) + 22.8 from the centre. If the vehicle
            // is almost at the centre, world forward is used as the direction.
            var away = Flat(from - BaseLayout.Center);
            if (away.sqrMagnitude < 1f) away = Vector3.forward;
            return BaseLayout.Center + away.normalized * (BaseLayout.Distance(from) + 22.8f);
        }

        /// <summary>
        /// Throttled to four checks a second. The list is walked backwards so RemoveAt does not
        /// skip entries.
        /// </summary>
        private void TrackEvent(GameCycle cycle)
        {
            if (Time.time < _nextEventTrack) return;
            _nextEventTrack = Time.time + 0.25f;

            bool killed = false, lost = false;
            Vector3 positionSum = Vector3.zero;
            int liveCount = 0;
            for (int i = _eventTargets.Count - 1; i >= 0; i--)
            {
                var enemy = _eventTargets[i];
                // A live target only adds to the centroid. Destroyed or despawned ones fall
                // through and are removed.
                if (enemy != null && enemy.IsSpawned)
                {
                    positionSum += enemy.transform.position;
                    liveCount++;
                    continue;
                }
                // A target gone without Killed set counts as lost. A killed one is usually destroyed
                // by now, so Killed is read past the destroyed check. Both flags stay set until the
                // event ends.
                if (!ReferenceEquals(enemy, null) && enemy.Killed) killed = true; else lost = true;
                _eventTargets.RemoveAt(i);
            }
            _eventKilled |= killed;
            _eventLost |= lost;

            var crateAlive = _eventLoot != null && _eventLoot.IsSpawned;
            // For example, live targets at (0,0,10) and (0,0,20) move the anchor to (0,0,15).
            if (liveCount > 0) _eventAnchor = positionSum / liveCount;
            else if (crateAlive) _eventAnchor = _eventLoot.transform.position;

            // The event ends once no target is alive and no crate remains, so a supply drop also
            // waits for its crate to be taken. Success needs a kill and no loss.
            if (liveCount == 0 && !crateAlive) { ServerEndEvent(_eventKilled && !_eventLost); return; }
            // The timeout always ends the event as a failure.
            if (Time.time >= _eventEndsAt) { ServerEndEvent(false); return; }

            // Re-sent each tick so the cycle follows the moving anchor.
            cycle.ServerSetEvent(_eventKind, _eventAnchor, false);
        }

        /// <summary>
        /// Calling it again after it has run returns early, since the kind is already None and the
        /// list is empty.
        /// </summary>
        public void ServerEndEvent(bool success)
        {
            if (_eventKind == DayEventKind.None && _eventTargets.Count == 0) return;
            foreach (var enemy in _eventTargets)
                if (enemy != null) enemy.Pinned = false;
            _eventTargets.Clear();
            _eventLoot = null;
            _eventKind = DayEventKind.None;
            _eventKilled = _eventLost = false;

            var cycle = GameCycle.Instance;
            // The last anchor is sent with the outcome, and only when the cycle object is still
            // spawned.
            if (cycle != null && cycle.IsSpawned)
                cycle.ServerSetEvent(DayEventKind.None, _eventAnchor, success);
        }

        /// <summary>
        /// The events step runs before the Enabled check, so a running event is still tracked and
        /// can time out when spawning is disabled.
        /// </summary>
        void UpdateDay(GameCycle cycle, VehicleController vehicle, float crew)
        {
            if (_rustDay != cycle.Day.Value)
            {
                _rustDay    = cycle.Day.Value;
                _rust       = RustTable.Day(_rustDay);
                // The day's digger quota. The first digger is delayed, but the first group may
                // spawn at once.
                _diggersPending = _rust.Diggers;
                // The first digger waits for the crew to get going.
                _nextDiggerAt = Time.time + 20f;
                _nextGroupAt  = Time.time;
            }

            UpdateEvents(cycle, vehicle);

            if (!Enabled || cycle.VehicleHome.Value || cycle.IsDusk) return;

            // Diggers pop up mid-phase, one at a time, outside the cap.
            if (_diggersPending > 0 && Time.time >= _nextDiggerAt
                && Enemies.Count(EnemyKind.Digger) == 0)
            {
                _diggersPending--;
                // Spreads the remaining diggers over the day's time left before dusk, at least 15
                // s apart. For example, 120 s left, a 20 s dusk and 2 still owed gives 100/3 ≈ 33
                // s. A new digger waits until none is alive.
                _nextDiggerAt = Time.time + Mathf.Max(15f,
                    (cycle.PhaseRemaining - CycleClock.DuskDuration) / Mathf.Max(1, _diggersPending + 1));
                SpawnAround(vehicle, EnemyKind.Digger, 1, raider: false, lethal: false,
                    _rust.Health, spawnDistanceMin, spawnDistanceMax, aheadChance: 0.6f, aheadSpread: 80f,
                    loot: _rust.Loot);
            }

            // The cap is at least 2. For example, Alive 8 × crew 1.25 gives 10.
            int cap = Mathf.Max(2, Mathf.RoundToInt(_rust.Alive * crew));
            if (Time.time < _nextGroupAt || Enemies.CountRust() >= cap) return;

            EnemyKind kind = _rust.Pick(UnityEngine.Random.value);
            // The group is cut to the room left under the cap. With a cap of 10, 8 alive and a
            // roll of 4, only 2 spawn.
            int size = Mathf.Min(GroupSize(kind), cap - Enemies.CountRust());
            SpawnAround(vehicle, kind, size, raider: false, lethal: false,
                _rust.Health, spawnDistanceMin, spawnDistanceMax, aheadChance: 0.6f, aheadSpread: 80f,
                loot: _rust.Loot);
            // A random 1.2–2.4 s gap between groups.
            _nextGroupAt = Time.time + UnityEngine.Random.Range(1.2f, 2.4f);
        }

        /// <summary>
        /// Raid bursts are paced by GameCycle's RaidWave counter, so the count of bursts released
        /// lives on the cycle, not here.
        /// </summary>
        void UpdateNight(GameCycle cycle, VehicleController vehicle, float crew)
        {
            if (_raidNight != cycle.Day.Value)
            {
                _raidNight = cycle.Day.Value;
                // On the first frame of a night, the night's wave is scaled by crew and copied
                // into the per-kind tally.
                var night = WaveTable.Night(_raidNight).Scaled(crew, 1f);
                for (int i = 0; i < _raidPending.Length; i++) _raidPending[i] = night.Count((EnemyKind)i);
                _raidHealth  = night.Health;
                // Hunters start a second in. Raids may fire as soon as the schedule allows.
                _nextHuntAt  = Time.time + 1f;
                _nextRaidAt  = Time.time;
            }

            if (!Enabled) return;

            // After a short grace the fifteen raid bursts are spread over the rest of the
            // night. The cap on living raiders grows with crew.
            float grace    = Mathf.Min(RaidGrace, cycle.PhaseDuration.Value * 0.15f);
            // Example with 15 bursts and a 120 s night: grace is 7 s and the interval ≈ 7.53 s. At
            // 22 s elapsed, expected = 1 + floor(15/7.53) = 2.
            float interval = (cycle.PhaseDuration.Value - grace) / GameCycle.RaidBursts;
            int expected   = cycle.PhaseElapsed < grace
                ? 0 : Mathf.Min(GameCycle.RaidBursts, 1 + Mathf.FloorToInt((cycle.PhaseElapsed - grace) / Mathf.Max(0.1f, interval)));

            // Free raider places under the crew-scaled cap, never negative.
            int slots = Mathf.Max(0, Mathf.RoundToInt(raidMaxAlive * crew) - Enemies.CountRaiders());

            // Fires at most one burst per half second, so a schedule that falls behind catches up
            // in quick steps.
            if (cycle.RaidWave.Value < expected && slots > 0 && Time.time >= _nextRaidAt)
            {
                // Taken before the increment, so it counts the burst now firing. The last
                // scheduled burst gets 1 and so takes everything still owed, up to the free
                // places.
                int burstsLeft = GameCycle.RaidBursts - cycle.RaidWave.Value;
                cycle.RaidWave.Value++;
                SpawnRaidBurst(vehicle, burstsLeft, slots);
                _nextRaidAt = Time.time + 0.5f;
            }
            else if (cycle.RaidWave.Value == GameCycle.RaidBursts && slots > 0 && Time.time >= _nextRaidAt)
            {
                // Once the clock is out, the run's own total still drains in.
                SpawnRaidBurst(vehicle, 1, slots);
                _nextRaidAt = Time.time + 1f;
            }

            // The night is never empty of hunters while the base is exposed.
            if (!cycle.VehicleHome.Value && Time.time >= _nextHuntAt)
            {
                _nextHuntAt = Time.time + huntInterval;
                // Only non-raiders count toward the hunter cap.
                if (Enemies.AliveCount - Enemies.CountRaiders() < huntMaxAlive)
                {
                    float roll = UnityEngine.Random.value;
                    // Odds: 35% Zombie, 35% Shardling, 15% Spitter, 15% Brute.
                    EnemyKind kind = roll < 0.35f ? EnemyKind.Zombie
                        : roll < 0.7f  ? EnemyKind.Shardling
                        : roll < 0.85f ? EnemyKind.Spitter : EnemyKind.Brute;
                    // The integer Random.Range excludes its top value, so packs of zombies or
                    // shardlings hold 3–5.
                    int size = kind == EnemyKind.Brute ? 1 : kind == EnemyKind.Spitter ? 2 : UnityEngine.Random.Range(3, 6);
                    // Hunters spawn closer than day groups, are marked lethal and use base health.
                    SpawnAround(vehicle, kind, size, raider: false, lethal: true,
                        health: 1f, minDistance: 16f, maxDistance: 22f, aheadChance: 0.75f, aheadSpread: 50f);
                }
            }
        }

        /// A raid burst arrives on two quarters of the camp at once, alternating
        /// between them.
        void SpawnRaidBurst(VehicleController vehicle, int burstsLeft, int slots)
        {
            // Quarter B is 110°–250° round from A, so the two fronts are never within 110° of each
            // other.
            float quarterA = UnityEngine.Random.Range(0f, 360f);
            float quarterB = quarterA + UnityEngine.Random.Range(110f, 250f);

            int toSpend = 0;
            foreach (var n in _raidPending) toSpend += n;
            // Spreads what is left evenly over the remaining bursts. For example, 40 owed with 6
            // bursts left gives ceil(6.67) = 7, limited by the free places.
            int take = Mathf.Min(slots, Mathf.CeilToInt((float)toSpend / Mathf.Max(1, burstsLeft)));

            for (int i = 0; i < take; i++)
            {
                EnemyKind kind = PickPending(_raidPending);
                _raidPending[(int)kind]--;

                // Even indices land on quarter A and odd ones on B, each within ±25°.
                float bearing = (i % 2 == 0 ? quarterA : quarterB) + UnityEngine.Random.Range(-25f, 25f);
                Vector3 at = BaseLayout.Polar(bearing, UnityEngine.Random.Range(BaseLayout.RaidSpawnMin, BaseLayout.RaidSpawnMax));
                Vector3 fromVehicle = Flat(at - vehicle.transform.position);
                // Adds 12 units rather than clamping to 12, so a point 5 units from the vehicle
                // ends up 17 away.
                if (fromVehicle.magnitude < 12f) at += fromVehicle.normalized * 12f;

                Spawn(kind, at, raider: true, lethal: false, _raidHealth);
            }
        }

        /// <summary>
        /// Weighted pick, in proportion to the counts still owed. For example, with [2,0,3] and r =
        /// 3: 3 is not below 2, so r becomes 1; 1 is not below 0; 1 is below 3, giving kind 2.
        /// </summary>
        private static EnemyKind PickPending(int[] pending)
        {
            int total = 0;
            foreach (var n in pending) total += n;
            int r = UnityEngine.Random.Range(0, total);
            for (int i = 0; i < pending.Length; i++)
            {
                if (r < pending[i]) return (EnemyKind)i;
                r -= pending[i];
            }
            return EnemyKind.Zombie;
        }

        /// <summary>
        /// The upper bounds are exclusive: zombies 2–5, shardlings 2–4, spitters 1–2, carts 2–3,
        /// walkers 1–2, everything else 1.
        /// </summary>
        static int GroupSize(EnemyKind kind) => kind switch
        {
            EnemyKind.Zombie    => UnityEngine.Random.Range(2, 6),
            EnemyKind.Shardling => UnityEngine.Random.Range(2, 5),
            EnemyKind.Spitter   => UnityEngine.Random.Range(1, 3),
            EnemyKind.Cart      => UnityEngine.Random.Range(2, 4),
            EnemyKind.Walker    => UnityEngine.Random.Range(1, 3),
            EnemyKind.Welder    => 1,
            _                   => 1,
        };

        /// <summary>
        /// Spawns a cluster around the vehicle, usually ahead along its line of
        /// travel, and never inside the base.
        /// </summary>
        private void SpawnAround(VehicleController vehicle, EnemyKind kind, int count, bool raider, bool lethal,
            float health, float minDistance, float maxDistance, float aheadChance = 0.6f, float aheadSpread = 80f, float loot = 1f)
        {
            // Above a ground speed of 2 (squared 4) the cluster is aimed along the heading.
            // Atan2(x, z) gives the yaw in which 0° is +Z.
            Vector3 velocity = Flat(vehicle.NetVelocity.Value);
            float driveBearing = velocity.sqrMagnitude > 4f
                ? Mathf.Atan2(velocity.x, velocity.z) * Mathf.Rad2Deg
                : UnityEngine.Random.Range(0f, 360f);

            float bearing = (UnityEngine.Random.value < aheadChance)
                ? driveBearing + UnityEngine.Random.Range(-aheadSpread, aheadSpread)
                : UnityEngine.Random.Range(0f, 360f);

            // The cluster centre leads the vehicle by 1.5 s of its current velocity.
            Vector3 at = vehicle.transform.position + velocity * 1.5f
                       + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward
                         * UnityEngine.Random.Range(minDistance, maxDistance);
            // A spawn that lands inside the base is pushed out past its edge.
            at.y = 0f;
            // Any point within 17 of the base is moved to 19 from its centre, along the same
            // bearing.
            if (BaseLayout.Distance(at) < 17f)
            {
                var away = Flat(at - BaseLayout.Center);
                at = BaseLayout.Center + away.normalized * 19f;
            }

            for (int i = 0; i < count; i++)
            {
                // Brutes and diggers bunch within 0.5 units; other kinds scatter within 2.5.
                var jitter = UnityEngine.Random.insideUnitCircle
                             * (kind is EnemyKind.Brute or EnemyKind.Digger ? 0.5f : 2.5f);
                Spawn(kind, at + new Vector3(jitter.x, 0f, jitter.y), raider, lethal, health, loot);
            }
        }

        /// <summary>Instantiates one enemy from its prefab and spawns it on Netcode.</summary>
        public EnemyBase Spawn(EnemyKind kind, Vector3 position, bool raider = false, bool lethal = false,
            float health = 1f, float loot = 1f, int paint = -1, Vector3 caravan = default)
        {
            // Callers must allow for a null return; Track skips it.
            var prefab = Prefab(kind);
            if (prefab == null) return null;

            position.y = 0f;

            var cycle = GameCycle.Instance;
            bool night = cycle != null && cycle.IsNight;

            // An explicit paint wins; otherwise night spawns and rust units wear the cycle's variant.
            int variant = paint >= 0 ? paint : (cycle != null && (night || EnemyInfo.IsRust(kind)) ? cycle.Variant.Value : 0);
            bool rust = EnemyInfo.IsRust(kind);

            var instance = Instantiate(prefab, position, Quaternion.identity);
            var enemy = instance.GetComponent<EnemyBase>();
            enemy.SpawnRaider = raider;
            enemy.SpawnAtNight = night;
            enemy.SpawnLethal = lethal;
            enemy.SpawnPaint = variant;
            // Rust kinds always get rust health scaling. Other kinds get frost scaling when
            // spawned at night, as raiders or as lethal, and ×1 otherwise.
            bool frost = night || raider || lethal;
            enemy.SpawnHealthMultiplier = health
                * (rust ? DayPlan.RustHealth(variant) : frost ? DayPlan.FrostHealth(variant) : 1f);
            // Only RustMech instances receive the loot multiplier and caravan heading. The default
            // heading is the zero vector.
            if (enemy is RustMech rustMech)
            {
                rustMech.SpawnLootMultiplier = loot * DayPlan.RustLoot(variant);
                rustMech.SpawnCaravanHeading = caravan;
            }
            // Every spawn field is set before the NetworkObject spawns, and true ties the object's
            // lifetime to the scene.
            instance.Spawn(true);
            return enemy;
        }

        /// <summary>
        /// A public helper for non-raider, non-lethal groups with base health and loot and the
        /// default lean toward the heading.
        /// </summary>
        public void SpawnGroup(VehicleController vehicle, int count, EnemyKind kind = EnemyKind.Walker)
            => SpawnAround(vehicle, kind, count, false, false, 1f, spawnDistanceMin, spawnDistanceMax);

        /// <summary>
        /// Drops the height so distances and directions are measured on the ground plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
