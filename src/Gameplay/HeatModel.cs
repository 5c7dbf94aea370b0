/*
 * Holds heat rules and related tuning as constants and stateless formulas, together with the
 * networked loot crate that hooks target. HeatModel maps a heat value to a zone and derives cold
 * damage, engine power and weapon effects from that zone. It also turns a clock time into a stoke
 * phase. LootCrate keeps every spawned crate in one static registry: a crate joins it in
 * OnNetworkSpawn and leaves it in OnNetworkDespawn, and the server-side search, trim and despawn
 * helpers walk it. The server writes each crate's kind and amount, every peer reads them, and each
 * change redraws the crate's colour and pile size.
 */
using UnityEngine;

namespace GarteTo.Gameplay {
    // Heat rules, as pure functions of 0..100.
    public static class HeatModel {
        public const float Max = 100f;
        public const float Start = 60f;
        public const float FreezingBelow = 15f;
        public const float HotAbove = 70f;

        /// <summary>
        /// Damage falls linearly from 9 at heat 0 to 3 at Start and stays at 3 above that. Heat 30
        /// gives 6.
        /// </summary>
        public static float NightColdDamage ( float heat ) => Mathf.Lerp ( 9f, 3f, Mathf.Clamp01 ( heat / Start ) );

        public const float StokeHeat = 18f;
        public const float PerfectStokeHeat = 27f;
        public const float StokeCooldown = 0.8f;
        public const float StokePeriod = 1.2f;        // seconds per stoke cycle
        public const float PerfectWindowStart = 0.45f;
        public const float PerfectWindowEnd = 0.62f;

        public const float NightDrainMultiplier = 3f;
        public const float BoostCost = 8f;
        public const float BoostDuration = 3f;
        public const float BoostSpeedMultiplier = 1.4f;

        public const float BaseMaxSpeed = 12f;
        public const float MaxHull = 300f;
        public const int StartFuel = 12;
        public const int FuelCapacity = 30;
        public const int CargoSlots = 40;
        public const int FuelPerCanister = 3;

        /// <summary>
        /// Boundary values count as Working: exactly 15 or exactly 70 is neither Freezing nor Hot.
        /// </summary>
        public static HeatZone Zone ( float heat ) {
            if (heat < FreezingBelow)
                return HeatZone.Freezing;
            if (heat > HotAbove)
                return HeatZone.Hot;
            return HeatZone.Working;
        }

        /// <summary>
        /// Drain ranges from 0.6 when stopped to 1.4 at full speed, plus 0.5 while boosting, for a
        /// maximum of 1.9.
        /// </summary>
        public static float Drain ( float speed01, bool boosting ) =>
            0.6f + 0.8f * Mathf.Clamp01 ( speed01 ) + (boosting ? 0.5f : 0f);

        /// <summary>
        /// Freezing halves power and Hot adds 20%. FireRateMultiplier and WeaponsJam below read the
        /// same zones.
        /// </summary>
        public static float EnginePower ( float heat ) {
            switch (Zone ( heat )) {
                case HeatZone.Freezing: return 0.5f;
                case HeatZone.Hot: return 1.2f;
                default: return 1f;
            }
        }

        public static float FireRateMultiplier ( float heat ) => Zone ( heat ) == HeatZone.Hot ? 1.2f : 1f;
        public static bool WeaponsJam ( float heat ) => Zone ( heat ) == HeatZone.Freezing;

        /// <summary>
        /// One player or fewer, including 0, gives 0.5. Four or more players give 1.
        /// </summary>
        public static float EnemyCountMultiplier ( int players ) =>
            players <= 1 ? 0.5f : players == 2 ? 0.7f : players == 3 ? 0.85f : 1f;

        // Stoke phase, 0..1; perfection is its inner window.
        public static float StokePhase ( float time ) => Mathf.Repeat ( time, StokePeriod ) / StokePeriod;
        /// <summary>
        /// The window includes both ends. With a 1.2 s period it spans 0.54 s to 0.744 s of each
        /// cycle, so time 0.66 (phase 0.55) is perfect and time 2.0 (phase 0.667) is not.
        /// </summary>
        public static bool IsPerfectStoke ( float phase ) => phase >= PerfectWindowStart && phase <= PerfectWindowEnd;

        /// <summary>
        /// Speed drops linearly with load to 0.68 when full, so 20 of 40 slots gives 0.84. The
        /// Max(1, …) guards capacity 0, and overfilling is clamped to the full-load value.
        /// </summary>
        public static float CargoSpeedMultiplier ( int usedSlots, int capacity = CargoSlots ) =>
            1f - 0.32f * Mathf.Clamp01 ( (float) usedSlots / Mathf.Max ( 1, capacity ) );
    }

    public sealed class LootCrate : Unity.Netcode.NetworkBehaviour {
        public const int MaxInWorld = 60;

        /// <summary>
        /// Registry of the crates spawned on this peer, in spawn order, which all the static Server
        /// helpers search.
        /// </summary>
        private static readonly System.Collections.Generic.List<LootCrate> s_All =
            new System.Collections.Generic.List<LootCrate> ();

        [SerializeField] private Renderer body;
        [SerializeField] private Transform pile;
        // Floats above the pile.
        [SerializeField] private Transform marker;

        public static System.Collections.Generic.IReadOnlyList<LootCrate> All => s_All;

        /// <summary>
        /// These seed values are read once, on the server, in OnNetworkSpawn and copied into Kind
        /// and Amount.
        /// </summary>
        public LootKind InitialKind { get; set; }

        public readonly Unity.Netcode.NetworkVariable<LootKind> Kind = new Unity.Netcode.NetworkVariable<LootKind> (
            LootKind.Scrap, Unity.Netcode.NetworkVariableReadPermission.Everyone, Unity.Netcode.NetworkVariableWritePermission.Server );

        public readonly Unity.Netcode.NetworkVariable<int> Amount = new Unity.Netcode.NetworkVariable<int> (
            1, Unity.Netcode.NetworkVariableReadPermission.Everyone, Unity.Netcode.NetworkVariableWritePermission.Server );

        // Set while a hook is in the air, so nobody else targets it mid-throw.
        public readonly Unity.Netcode.NetworkVariable<bool> Hooked = new Unity.Netcode.NetworkVariable<bool> (
            false, Unity.Netcode.NetworkVariableReadPermission.Everyone, Unity.Netcode.NetworkVariableWritePermission.Server );

        /// <summary>
        /// Runs when play mode starts, before any scene loads, so that crates left from an earlier
        /// session are cleared even when domain reload is skipped.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod ( UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration )]
        private static void ResetStatics () => s_All.Clear ();

        public int InitialAmount { get; set; } = 1;

        // Held loot drags on the reel.
        public float ReelSpeedMultiplier => Kind.Value == LootKind.Fuel
            ? 0.85f
            : Mathf.Lerp ( 1f, 0.7f, Mathf.Clamp01 ( (Amount.Value - 4) / 20f ) );

        /// <summary>
        /// Initial values are written before the subscriptions, and ApplyLook is then called
        /// directly, so the first look does not depend on a change event firing.
        /// </summary>
        public override void OnNetworkSpawn () {
            if (IsServer) {
                Kind.Value = InitialKind;
                Amount.Value = Mathf.Max ( 1, InitialAmount );
            }
            // This is the local spawn time on this peer, which ServerTrimOldest uses to rank crate
            // age.
            _spawnedAt = Time.time;
            s_All.Add ( this );
            Kind.OnValueChanged += OnKindChanged;
            Amount.OnValueChanged += OnAmountChanged;
            ApplyLook ();
        }

        public override void OnNetworkDespawn () {
            s_All.Remove ( this );
            Kind.OnValueChanged -= OnKindChanged;
            Amount.OnValueChanged -= OnAmountChanged;
        }

        private void OnKindChanged ( LootKind previous, LootKind current ) => ApplyLook ();
        private void OnAmountChanged ( int previous, int current ) => ApplyLook ();

        private void ApplyLook () {
            if (body != null)
                Fx.SetColor ( body, Kind.Value == LootKind.Fuel ? Core.Palette.Fire2 : Core.Palette.Rust3 );
            if (pile == null)
                return;
            // Fuel piles have a fixed size, while scrap grows with the square root of the amount.
            // An amount of 1 gives 0.72 and 4 gives 0.84, and 100 would give 1.8 but is clamped to
            // 1.6.
            float scale = Kind.Value == LootKind.Fuel
                ? 0.8f
                : Mathf.Clamp ( 0.6f + 0.12f * Mathf.Sqrt ( Amount.Value ), 0.7f, 1.6f );
            pile.localScale = Vector3.one * scale;
        }

        private void Update () {
            if (marker == null)
                return;
            // Steps between two heights, three steps a second.
            float lift = Mathf.Floor ( Time.time * 3f + NetworkObjectId ) % 2f;
            float top = pile != null ? 0.6f + pile.localScale.y * 0.95f : 1.55f;
            marker.localPosition = new Vector3 ( 0f, top + lift * 0.12f, 0f );
            marker.gameObject.SetActive ( !Hooked.Value );
        }

        // Nearest crate not already in a hook, so two players don't throw at one.
        public static LootCrate ServerFindNearestFree ( Vector3 position, float radius ) {
            // The radius is the starting best distance and shrinks to each accepted crate's
            // distance. Height is ignored, and when two crates tie, the later one in the list
            // wins.
            LootCrate best = null;
            float bestSq = radius * radius;
            foreach (var crate in s_All) {
                if (crate.Hooked.Value)
                    continue;
                var delta = crate.transform.position - position;
                delta.y = 0f;
                if (delta.sqrMagnitude > bestSq)
                    continue;
                bestSq = delta.sqrMagnitude;
                best = crate;
            }
            return best;
        }

        // Every unclaimed crate in reach, nearest first, at most max of them.
        public static void ServerFindFree ( Vector3 position, float radius, int max, System.Collections.Generic.List<LootCrate> result ) {
            // Collects every free spawned crate within the flat radius, sorts them by flat
            // distance and then truncates the list, so max 0 leaves it empty.
            result.Clear ();
            float radiusSq = radius * radius;
            foreach (var crate in s_All) {
                if (crate.Hooked.Value || !crate.IsSpawned)
                    continue;
                var delta = crate.transform.position - position;
                delta.y = 0f;
                if (delta.sqrMagnitude <= radiusSq)
                    result.Add ( crate );
            }
            result.Sort ( ( a, b ) => FlatSqr ( a.transform.position - position )
                .CompareTo ( FlatSqr ( b.transform.position - position ) ) );
            if (result.Count > max)
                result.RemoveRange ( max, result.Count - max );
        }

        // The cap removes the oldest free crate, skipping any crate in a hook.
        public static void ServerTrimOldest ( int keep ) {
            // Makes one pass per crate over keep, so 63 crates with keep 60 means 3 passes. Each
            // pass scans for the earliest _spawnedAt among unhooked crates, and the loop stops
            // early if every remaining crate is hooked.
            for (int i = s_All.Count - keep; i > 0; i--) {
                LootCrate oldest = null;
                foreach (var crate in s_All) {
                    if (crate.Hooked.Value)
                        continue;
                    if (oldest == null || crate._spawnedAt < oldest._spawnedAt)
                        oldest = crate;
                }
                if (oldest == null)
                    return;
                oldest.ServerCollect ();
            }
        }

        public static void ServerDespawnAll () {
            // Walks backwards because despawning removes the crate from s_All through
            // OnNetworkDespawn, and a forward walk would shift later entries under the index.
            for (int i = s_All.Count - 1; i >= 0; i--)
                s_All[i].ServerCollect ();
        }

        private float _spawnedAt;

        // Server-driven move towards the target on the XZ plane, keeping the crate's height.
        public void ServerPullTowards ( Vector3 target, float step ) {
            // Moves the crate by at most step per call and never changes its height.
            var here = transform.position;
            var flatTarget = new Vector3 ( target.x, here.y, target.z );
            transform.position = Vector3.MoveTowards ( here, flatTarget, step );
        }

        public void ServerSetAmount ( int amount ) {
            if (!IsServer)
                return;
            // A zero or negative amount despawns the crate instead of being stored. On a
            // non-server peer the whole call does nothing.
            if (amount <= 0) {
                ServerCollect ();
                return;
            }
            Amount.Value = amount;
        }

        public void ServerCollect () {
            if (IsServer && IsSpawned)
                NetworkObject.Despawn ();
        }

        private static float FlatSqr ( Vector3 v ) => v.x * v.x + v.z * v.z;
    }
}
