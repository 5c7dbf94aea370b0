using System.Collections.Generic;
using GarteTo.Audio;
using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay {
    /// <summary>
    /// Wall, tower or lamp. All are enemy targets with health; when the lamp hits zero the run is over.
    /// </summary>
    public sealed class BaseStructure : NetworkBehaviour, IEnemyTarget {
        public readonly NetworkVariable<float> Health = new NetworkVariable<float>(1f);

        /// <summary>Tower health; walls and the lamp follow their upgrades via <see cref="MaxHealth"/>.</summary>
        public const float TowerMaxHealth = 260f;

        /// <summary>Half width and half depth of the footprint.</summary>
        [SerializeField] private Vector2 halfSize = new Vector2(1, 1);
        /// <summary>Standing height.</summary>
        [SerializeField] private float height = 2f;
        [SerializeField] private StructureKind kind;
        [SerializeField] private GameObject intactView;
        [SerializeField] private GameObject brokenView;
        [SerializeField] private Collider blocker;
        /// <summary>Renderers tinted while a hit flash is shown.</summary>
        [SerializeField] private Renderer[] hitTint = new Renderer[0];

        private float _flashUntil;
        private bool _shownAlive = true;
        private bool _shownFlash;

        // ---- State --------------------------------------------------------------------------

        // The statics are reset on subsystem registration, so they hold up with domain reload off.
        private static readonly List<BaseStructure> s_All = new List<BaseStructure>();
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => s_All.Clear();
        /// <summary>All spawned structures, in registration order.</summary>
        public static IReadOnlyList<BaseStructure> All => s_All;
        /// <summary>The spawned lamp; null when there is none.</summary>
        public static BaseStructure Lamp { get; private set; }

        public StructureKind Kind => kind;
        public Vector2 HalfSize => halfSize;
        public float TargetHeight => height;

        /// <summary>IEnemyTarget.</summary>
        public Transform TargetTransform => transform;
        public bool IsAlive => Health.Value > 0f;

        /// <inheritdoc />
        public bool IsTargetable => IsSpawned && IsAlive;
        public bool IsTower => kind == StructureKind.CannonTower || kind == StructureKind.MachineGunTower;
        /// <summary>Follows the current upgrade level.</summary>
        public float MaxHealth => kind switch {
            StructureKind.Wall => UpgradeCatalog.WallMaxHealth(GameCycle.LevelOf(UpgradeId.Walls)),
            StructureKind.Lamp => UpgradeCatalog.LampMaxHealth(GameCycle.LevelOf(UpgradeId.Lamp)),
            _ => TowerMaxHealth,
        };
        public float Health01 => MaxHealth <= 0f ? 0f : Mathf.Clamp01(Health.Value / MaxHealth);
        public string Title => kind switch {
            StructureKind.Wall => "Частокол",
            StructureKind.CannonTower => "Пушечная башня",
            StructureKind.MachineGunTower => "Пулемётная вышка",
            _ => "Фонарь",
        };

        // ---- Lifecycle ----------------------------------------------------------------------

        public override void OnNetworkSpawn() {
            s_All.Add(this);
            if (kind == StructureKind.Lamp) Lamp = this;
            if (IsServer) Health.Value = MaxHealth;
            ApplyState(force: true);
        }

        public override void OnNetworkDespawn() {
            s_All.Remove(this);
            if (Lamp == this) Lamp = null;
        }

        private void LateUpdate() {
            if (!IsSpawned) return;
            ApplyState(force: false);
        }

        // ---- Damage (server only) -------------------------------------------------------------

        void IEnemyTarget.ServerTakeHit(float damage, Vector3 at) => ServerTakeHit(damage, at);

        /// <summary>
        /// <paramref name="quiet"/> lands the damage without hit feedback.
        /// </summary>
        public void ServerTakeHit(float damage, Vector3 at, bool quiet = false) {
            if (!IsServer || !IsAlive || damage <= 0f) return;
            GameCycle cycle = GameCycle.Instance;
            if (cycle != null && cycle.IsRunOver) return;
            Health.Value = Mathf.Max(0f, Health.Value - damage);
            if (!quiet) HitRpc(at);
            if (Health.Value > 0f) return;
            BrokenRpc(transform.position + Vector3.up * height * 0.5f);
            if (kind == StructureKind.Lamp && cycle != null) cycle.ServerEndRun(RunEndReason.LampOut);
        }

        /// <summary>Heal, up to current max.</summary>
        public void ServerRepair(float amount) {
            if (!IsServer || amount <= 0f) return;
            Health.Value = Mathf.Min(MaxHealth, Health.Value + amount);
        }

        /// <summary>Restore up to <paramref name="fraction"/> of max, never lowering current health.</summary>
        public void ServerRestoreTo(float fraction) {
            if (!IsServer) return;
            Health.Value = Mathf.Max(Health.Value, MaxHealth * fraction);
        }

        public void ServerResetFull() {
            if (IsServer) Health.Value = MaxHealth;
        }

        /// <summary>Adds health to a standing structure, up to current max.</summary>
        public void ServerGrow(float delta) {
            if (IsServer && IsAlive) Health.Value = Mathf.Min(MaxHealth, Health.Value + delta);
        }

        /// <summary>
        /// A point at full height at the given offset, doubled and clamped to the footprint,
        /// in world space.
        /// </summary>
        public Vector3 LatchPoint(Vector3 offset) {
            Vector3 local = new Vector3(
                Mathf.Clamp(offset.x * 2f, -halfSize.x, halfSize.x),
                height,
                Mathf.Clamp(offset.z * 2f, -halfSize.y, halfSize.y));
            return transform.TransformPoint(local);
        }

        // ---- Feedback (all clients) -----------------------------------------------------------

        [Rpc(SendTo.ClientsAndHost)]
        private void HitRpc(Vector3 at) {
            if (!NightVisibility.IsVisible(at)) return;
            GameAudio.Play(Sfx.WallHit, at);
            _flashUntil = Time.time + 0.08f;
            Fx.Burst(at, kind == StructureKind.Wall ? Palette.Rust4 : Palette.Ice7, 3);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void BrokenRpc(Vector3 at) {
            GameAudio.Play(Sfx.WallBreak, at);
            Fx.Burst(at, Palette.Rust3, 10);
            Fx.Burst(at + Vector3.up, Palette.Ice7, 6);
            Fx.ShakeNear(at, 2f, 0.2f);
        }

        private void ApplyState(bool force) {
            bool alive = IsAlive;
            if (force || alive != _shownAlive) {
                _shownAlive = alive;
                if (intactView != null) intactView.SetActive(alive);
                if (brokenView != null) brokenView.SetActive(!alive);
                // A wreck doesn't block.
                if (blocker != null) blocker.enabled = alive;
            }

            bool flashing = Time.time < _flashUntil && NightVisibility.IsVisible(transform.position);
            if (force || flashing != _shownFlash) {
                _shownFlash = flashing;
                foreach (Renderer r in hitTint) {
                    if (r == null || r.sharedMaterial == null) continue;
                    Fx.SetColor(r, flashing ? Palette.Ice8 : r.sharedMaterial.GetColor(Fx.BaseColorId));
                }
            }
        }

        // ---- Queries for AI and devices (server) ------------------------------------------

        /// <summary>
        /// What an enemy goes for. Shardlings and spitters take the nearest working tower in reach.
        /// Otherwise it is the first standing structure on the way from <paramref name="from"/> to the
        /// lamp, or the lamp itself; null when there is no targetable lamp.
        /// </summary>
        public static BaseStructure ServerPickTarget(EnemyKind enemy, Vector3 from) {
            if (enemy == EnemyKind.Shardling || enemy == EnemyKind.Spitter) {
                BaseStructure tower = null;
                float reach = enemy == EnemyKind.Spitter ? 22f : 30f;
                foreach (BaseStructure s in s_All) {
                    if (!s.IsTargetable || !s.IsTower) continue;
                    float d = TargetMath.Distance(s, from);
                    if (d >= reach) continue;
                    reach = d;
                    tower = s;
                }
                if (tower != null) return tower;
            }
            BaseStructure lamp = Lamp;
            if (lamp == null || !lamp.IsTargetable) return null;
            BaseStructure best = null;
            float bestT = 1f;
            Vector3 lampPos = lamp.transform.position;
            foreach (BaseStructure s in s_All) {
                if (s == lamp || !s.IsTargetable) continue;
                if (!TargetMath.SegmentHitsBox(s.transform, s.halfSize, 0.4f, from, lampPos, out float t)) continue;
                if (t >= bestT) continue;
                bestT = t;
                best = s;
            }
            return best != null ? best : lamp;
        }

        /// <summary>
        /// Keep a walker's centre out of every standing structure. <paramref name="position"/> is
        /// adjusted in place.
        /// </summary>
        public static void PushOutAll(ref Vector3 position, float radius) {
            foreach (BaseStructure s in s_All) {
                if (!s.IsAlive) continue;
                TargetMath.PushOut(s.transform, s.halfSize, radius, ref position, out _);
            }
        }

        /// <summary>Damages every targetable structure within <paramref name="radius"/> of <paramref name="center"/>.</summary>
        public static void ServerDamageInRadius(Vector3 center, float radius, float damage) {
            foreach (BaseStructure s in new List<BaseStructure>(s_All)) {
                if (!s.IsTargetable || TargetMath.Distance(s, center) > radius) continue;
                s.ServerTakeHit(damage, TargetMath.ClosestPoint(s, center) + Vector3.up);
            }
        }

        /// <summary>Restores every structure up to <paramref name="fraction"/> of its max.</summary>
        public static void ServerMorningRepair(float fraction) {
            foreach (BaseStructure s in s_All) s.ServerRestoreTo(fraction);
        }

        /// <summary>Restores every structure to full health.</summary>
        public static void ServerResetAll() {
            foreach (BaseStructure s in s_All) s.ServerResetFull();
        }

        /// <summary>Grows every standing structure of <paramref name="kind"/> by <paramref name="delta"/>.</summary>
        public static void ServerGrowAll(StructureKind kind, float delta) {
            foreach (BaseStructure s in s_All) if (s.kind == kind) s.ServerGrow(delta);
        }

        /// <summary>
        /// The nearest structure within <paramref name="radius"/> that needs work: a tower holding ice,
        /// or anything that has lost more than half a point of health.
        /// </summary>
        public static BaseStructure NearestNeedingWork(Vector3 position, float radius) {
            BaseStructure best = null;
            float bestDist = radius;
            foreach (BaseStructure s in s_All) {
                bool needsIce = s.TryGetComponent(out BaseTower tower) && tower.Ice.Value > 0f;
                bool needsRepair = s.Health.Value < s.MaxHealth - 0.5f;
                if (!needsIce && !needsRepair) continue;
                float dist = TargetMath.Distance(s, position);
                if (dist > bestDist) continue;
                bestDist = dist;
                best = s;
            }
            return best;
        }

        /// <summary>Counts standing walls; <paramref name="total"/> gets the number of all walls.</summary>
        public static int CountAliveWalls(out int total) {
            int alive = 0;
            total = 0;
            foreach (BaseStructure s in s_All) {
                if (s.kind != StructureKind.Wall) continue;
                total++;
                if (s.IsAlive) alive++;
            }
            return alive;
        }
    }
}
