/*
 * Shared base for networked enemies. On spawn the server copies the Spawn* settings into network
 * variables, and every peer then computes health, tints the model, collects its renderers and adds
 * the enemy to a static registry. Each frame the server runs the subclass ServerTick, which can
 * use the targeting, separation, avoidance and push-out helpers here. Every peer animates,
 * recolors the eyes and toggles renderers by night visibility. Damage from any peer reaches the
 * server through an RPC; at zero health the server reports the kill, broadcasts death effects and
 * despawns the enemy. The Spawn* properties are read in OnNetworkSpawn, so they must be set before
 * the object spawns.
 */
using System.Collections.Generic;
using GarteTo.Audio;
using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    public abstract class EnemyBase : NetworkBehaviour, IDamageable
    {
        [SerializeField] protected Transform view;
        [SerializeField] protected Renderer body;
        [SerializeField] protected Renderer[] eyes = System.Array.Empty<Renderer>();
        [SerializeField] protected LayerMask obstacleMask = 1;

        [SerializeField] protected float maxHealth = 30f;
        [SerializeField] protected float bodyRadius = 0.35f;

        /// <summary>
        /// The server writes these four in OnNetworkSpawn, and all peers read them for speed,
        /// damage, colors and eyes.
        /// </summary>
        public readonly NetworkVariable<bool> Lethal = new();
        public readonly NetworkVariable<bool> NightBorn = new();
        public readonly NetworkVariable<bool> Raiding = new();
        /// <summary>
        /// Clamped to 0..DayPlan.GoldPaint on spawn; 0 leaves the night color untinted in
        /// NightTinted.
        /// </summary>
        public readonly NetworkVariable<byte> Paint = new();

        public bool SpawnLethal { get; set; }
        public bool SpawnRaider { get; set; }
        public bool SpawnAtNight { get; set; }
        public int SpawnPaint { get; set; }
        /// <summary>
        /// Floored at 0.1 when health is computed.
        /// </summary>
        public float SpawnHealthMultiplier { get; set; } = 1f;
        public bool Pinned { get; set; }
        public bool Killed { get; private set; }

        protected Vector3 velocity;
        protected float health;
        protected float flashUntil;
        protected float animPhase;
        /// <summary>
        /// Starts true to match renderers enabled by default, so LateUpdate only writes to them
        /// when visibility actually changes.
        /// </summary>
        private bool _visible = true;
        /// <summary>
        /// -1 never equals a real eye state (0..2), so the first UpdateEyes call always paints the
        /// eyes.
        /// </summary>
        private int _shownEyes = -1;
        private Renderer[] _renderers;
        private Collider _hitCollider;
        private IEnemyTarget _target;
        /// <summary>
        /// A Time.time deadline; 0 forces a re-pick on the next CurrentTarget call.
        /// </summary>
        private float _retargetAt;

        public abstract EnemyKind Kind { get; }

        public bool IsRaider => Raiding.Value;

        protected abstract void ServerTick(float dt);
        protected abstract void Animate();

        // Enemies register once spawned.
        private static readonly List<EnemyBase> s_All = new();

        /// <summary>
        /// Empties the registry at subsystem registration, so entries from an earlier play session
        /// do not survive when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { s_All.Clear(); }

        public static IReadOnlyList<EnemyBase> All => s_All;

        /// <summary>
        /// Lethal takes precedence, so a lethal raider uses only LethalDamage and the two factors
        /// are never multiplied together.
        /// </summary>
        protected float DamageMultiplier =>
            Lethal.Value ? EnemyInfo.LethalDamage : (IsRaider ? EnemyInfo.RaidDamage : 1f);

        /// <summary>
        /// The role factor is multiplied by a paint factor: rust kinds always use RustSpeed, other
        /// kinds use FrostSpeed only when night-born, and 1 otherwise.
        /// </summary>
        protected float SpeedMultiplier => (Lethal.Value ? EnemyInfo.LethalSpeed : (IsRaider ? EnemyInfo.RaidSpeed : 1f)) *
            (EnemyInfo.IsRust(Kind) ? DayPlan.RustSpeed(Paint.Value)
                : NightBorn.Value ? DayPlan.FrostSpeed(Paint.Value) : 1f);

        public float Health => health;
        public bool IsVisible => NightVisibility.IsVisible(transform.position);
        /// <summary>
        /// Without a collider it falls back to 0.8 above the pivot, the same height the Avoidance
        /// sphere cast starts from.
        /// </summary>
        public Vector3 AimCenter => _hitCollider != null ? _hitCollider.bounds.center : transform.position + Vector3.up * 0.8f;
        public Vector3 Velocity => velocity;
        public float BodyRadius => bodyRadius;

        // Only grounded enemies push others apart in the separation pass.
        protected virtual bool IsGrounded => true;

        // Subclasses scale their incoming hits.
        protected virtual float IncomingDamageMultiplier => 1f;

        protected virtual Vector3 DeathPoint => view != null ? view.position : transform.position;

        protected virtual bool FrostForm => true;
        protected virtual Sfx DeathSfx => GameAudio.EnemySound(Kind, true);

        protected virtual void OnServerKilled(Vector3 at) { }

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                Lethal.Value = SpawnLethal;
                Raiding.Value = SpawnRaider;
                // Raiders and lethal enemies are always night-born, so they get the frost form and
                // can be shattered.
                NightBorn.Value = SpawnAtNight || SpawnRaider || SpawnLethal;
                Paint.Value = (byte)Mathf.Clamp(SpawnPaint, 0, DayPlan.GoldPaint);
            }
            // Computed on every peer from that peer's own Spawn* values. For example, a multiplier
            // of 0.05 is floored to 0.1, giving 30 × 0.1 = 3 health before any lethal factor.
            health = maxHealth * Mathf.Max(0.1f, SpawnHealthMultiplier)
                * (SpawnLethal ? EnemyInfo.LethalHealth : 1f);
            // Spreads animation phases by network id: id 20 gives 20 % 17 = 3, so 1.11; the
            // offsets range from 0 to 5.92.
            animPhase = (NetworkObjectId % 17) * 0.37f;
            ApplyForm();
            // Collected after ApplyForm so the crown spikes it creates are also switched by the
            // visibility toggle.
            _renderers = GetComponentsInChildren<Renderer>(true);
            _hitCollider = GetComponent<Collider>();
            // Joins the list used by All and Separation; OnNetworkDespawn removes it again.
            s_All.Add(this);
            OnSpawned();
        }

        public override void OnNetworkDespawn()
        {
            s_All.Remove(this);
            OnDespawned();
        }

        protected virtual void OnSpawned() { }
        protected virtual void OnDespawned() { }

        private void Update()
        {
            if (!IsSpawned) return;
            if (IsServer) ServerTick(Time.deltaTime);
        }

        private void LateUpdate()
        {
            if (!IsSpawned) return;
            Animate();
            UpdateEyes();
            bool visible = IsVisible;
            if (_visible == visible) return;
            _visible = visible;
            for (var i = 0; i < _renderers.Length; i++) _renderers[i].enabled = visible;
        }

        // Each enemy locks one target and keeps it while that target stays
        // targetable, re-picking only once the lock time has passed.
        protected IEnemyTarget CurrentTarget(Vector3 position)
        {
            // A lock is kept only while the target is non-null, still targetable and the deadline
            // has not passed.
            if (_target != null && _target.IsTargetable && Time.time < _retargetAt)
                return _target;
            // For example, id 7 gives 7 % 5 = 2, so a 0.7 s lock; locks range from 0.6 to 0.8 s.
            _retargetAt = Time.time + 0.6f
                + (NetworkObjectId % 5) * 0.05f;   // staggered so the pack does not re-pick together
            _target = PickTarget(position);
            return _target;
        }

        // Forces a fresh pick on the next CurrentTarget call.
        protected void ForgetTarget() { _retargetAt = 0f; }

        protected virtual IEnemyTarget PickTarget(Vector3 position)
        {
            var cycle = GameCycle.Instance;
            var vehicle = VehicleController.Active;
            // Raiders, or any enemy during base defense, try a structure first and fall back to
            // the vehicle; the result is null if neither is available.
            if (IsRaider || (cycle != null && cycle.BaseDefense))
            {
                var structure = BaseStructure.ServerPickTarget(Kind, position);
                if (structure != null) return structure;
            }
            return vehicle != null && vehicle.IsTargetable ? vehicle : null;
        }

        /// <summary>
        /// Sums a flat push away from each other grounded enemy within range, scaled by the
        /// overlap. With range 1 and a distance of 0.4 the push is 0.6 along the away direction.
        /// </summary>
        protected Vector3 Separation(Vector3 position, float range)
        {
            var force = Vector3.zero;
            for (var i = 0; i < s_All.Count; i++)
            {
                var other = s_All[i];
                if (other == this || !other.IsGrounded) continue;
                var delta = Flat(position - other.transform.position);
                var d = delta.magnitude;
                // Coincident positions (d ≤ 0.001) are skipped to avoid dividing by zero.
                if (d > 0.001f && d < range) force += (delta / d) * (range - d);
            }
            return force;
        }

        protected Vector3 Avoidance(Vector3 position, Vector3 desired, float speed, IEnemyTarget target = null)
        {
            if (desired.sqrMagnitude < 0.01f) return Vector3.zero;
            var dir = desired.normalized;
            // Body-height sphere cast ahead of the enemy.
            if (!Physics.SphereCast(position + Vector3.up * 0.8f, 0.3f, dir, out var hit, 1.2f + bodyRadius,
                    obstacleMask, QueryTriggerInteraction.Ignore))
                return Vector3.zero;
            // Hitting the very structure being targeted gives no sidestep, so the enemy keeps
            // closing in on it.
            if (target is BaseStructure ours && hit.collider.GetComponentInParent<BaseStructure>() == ours)
                return Vector3.zero;
            // Crossing up with the flattened hit normal gives a horizontal tangent along the
            // obstacle; a vertical normal flattens to zero and yields no steering.
            var side = Vector3.Cross(Vector3.up, Flat(hit.normal)).normalized;
            if (side.sqrMagnitude < 0.01f) return Vector3.zero;
            // The tangent is flipped to lean toward the desired direction, so the enemy slides
            // forward along the wall instead of back.
            if (Vector3.Dot(side, dir) < 0f) side = -side;
            return side * speed;
        }

        protected static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

        // Pushes the position out of the vehicle hull. Returns the outward
        // surface normal, or false when nothing was touched.
        protected bool PushOutOfVehicle(ref Vector3 position, out Vector3 localNormal)
        {
            localNormal = Vector3.zero;
            var vehicle = VehicleController.Active;
            if (vehicle == null || !vehicle.IsSpawned) return false;
            return TargetMath.PushOut(vehicle.transform, VehicleController.HullHalfSize,
                bodyRadius, ref position, out localNormal);
        }

        protected Vector3 PushOutOfBase(Vector3 position)
        {
            // The structure and obstacle tests run only once a position is near the base.
            if (BaseLayout.Distance(position) > 17f) return position;
            BaseStructure.PushOutAll(ref position, bodyRadius);
            return BaseLayout.PushOutOfObstacles(position, bodyRadius);
        }

        protected void Face(Vector3 point, Vector3 position)
        {
            var v = Flat(point - position);
            // Guards LookRotation against a near-zero vector when the point sits on the enemy.
            if (v.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(v);
        }

        public void RequestDamage(float amount)
        {
            if (!IsSpawned) return;
            // The flash is set on the hitting peer at once, before the server applies the damage.
            flashUntil = Time.time + 0.06f;
            if (IsServer) ServerDamage(amount);
            else DamageRpc(amount);
        }

        /// <summary>
        /// Client-sent amounts are clamped to 0..100 before the server applies them.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void DamageRpc(float amount) => ServerDamage(Mathf.Clamp(amount, 0f, 100f));

        public void ServerDamage(float amount)
        {
            // The health check stops a second hit in the same frame from running the kill path
            // twice.
            if (!IsServer || !IsSpawned || health <= 0f) return;
            // The lamp's multiplier is sampled at the enemy's position.
            var lampFactor = BaseLamp.Instance != null
                ? BaseLamp.Instance.DamageMultiplierAt(transform.position) : 1f;
            // For example, 10 damage × 1 × a lamp factor of 1.5 removes 15 health.
            health -= amount * IncomingDamageMultiplier * lampFactor;
            flashUntil = Time.time + 0.06f;
            if (health > 0f) return;

            // The kill is reported and effects are sent before Despawn, while the object can still
            // send its RPC.
            GameCycle.Instance?.ServerOnEnemyKilled(Kind);
            Killed = true;
            var at = DeathPoint;
            OnServerKilled(at);
            DiedRpc(at);
            NetworkObject.Despawn(true);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void DiedRpc(Vector3 at)
        {
            // Peers that cannot see the death point skip its sound and particles.
            if (!NightVisibility.IsVisible(at)) return;
            GameAudio.Play(DeathSfx, at);
            OnDiedFx(at);
        }

        protected virtual void OnDiedFx(Vector3 at)
        {
            Fx.Burst(at + Vector3.up * 0.6f, Palette.Ice6, 6);
            Fx.Burst(at + Vector3.up * 0.8f, Palette.Rime4, 3);
        }

        public void ServerShatter()
        {
            // Only night-born enemies can shatter; this path skips the kill report, kill hooks and
            // death RPC.
            if (!IsServer || !IsSpawned || !NightBorn.Value) return;
            ShatterRpc();
            NetworkObject.Despawn(true);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ShatterRpc()
        {
            DawnBurnFx.Spawn(view != null ? view : transform);
        }

        public void ServerDespawnQuietly()
        {
            // Removes the enemy without a kill report or any effects.
            if (IsServer && IsSpawned) NetworkObject.Despawn(true);
        }

        [Rpc(SendTo.ClientsAndHost)]
        protected void AttackSoundRpc(Vector3 at)
        {
            if (NightVisibility.IsVisible(at)) GameAudio.Play(GameAudio.EnemySound(Kind, false), at);
        }

        protected bool IsFlashing => Time.time < flashUntil;

        protected Color FormColor(Color day, Color night)
            => NightBorn.Value ? NightTinted(night) : day;

        private Color NightTinted(Color night)
            => Paint.Value != 0 ? Color.Lerp(night, DayPlan.FrostTint(Paint.Value), 0.6f) : night;

        private void ApplyForm()
        {
            // Enemies that opt out of FrostForm get neither the body tint nor the crown.
            if (!FrostForm) return;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                // Eye renderers are skipped here because UpdateEyes colors them.
                if (System.Array.IndexOf(eyes, renderer) >= 0) continue;
                var baseColor = renderer.sharedMaterial != null && renderer.sharedMaterial.HasProperty(Fx.BaseColorId)
                    ? renderer.sharedMaterial.GetColor(Fx.BaseColorId) : Palette.Dusk1;
                // Blends each material's base color 65% toward the night tint or the day olive,
                // with Dusk1 as the base when no base color is available.
                Fx.SetColor(renderer, Color.Lerp(baseColor, NightBorn.Value ? NightTinted(Palette.Ice5) : Palette.Olive1, 0.65f));
            }
            if (!NightBorn.Value || view == null || body == null) return;
            // Builds three thin cubes above the head; the middle one is taller, and the outer two
            // tilt ±24°.
            var crownCount = 3;
            for (var i = 0; i < crownCount; i++)
            {
                var spike = GameObject.CreatePrimitive(PrimitiveType.Cube);
                spike.name = "NightFrostCrown";
                spike.layer = gameObject.layer;
                var collider = spike.GetComponent<Collider>();
                // Disabled before Destroy because Destroy only takes effect at the end of the
                // frame, so the spike never blocks hits or casts.
                collider.enabled = false;
                Destroy(collider);
                spike.transform.SetParent(view, false);
                var radius = Mathf.Max(0.5f, bodyRadius);
                // The x offsets are (i − 1) × radius × 0.45; with radius 0.5 that gives −0.225, 0
                // and 0.225.
                spike.transform.localPosition = new Vector3((i - (crownCount - 1) * 0.5f) * radius * 0.45f,
                    Kind == EnemyKind.Shardling ? 0.65f : Kind == EnemyKind.Brute ? 2.25f : 1.85f, -0.15f);
                spike.transform.localScale = new Vector3(0.13f, i == 1 ? 0.65f : 0.42f, 0.15f);
                spike.transform.localRotation = Quaternion.Euler(-15f, 0f, (i - 1) * -24f);
                var renderer = spike.GetComponent<Renderer>();
                renderer.sharedMaterial = body.sharedMaterial;
                Fx.SetColor(renderer, Palette.Rime5);
            }
        }

        private void UpdateEyes()
        {
            // Lethal (2) wins over night-born (1); otherwise the state is day (0).
            var state = Lethal.Value ? 2 : (NightBorn.Value ? 1 : 0);
            if (state == _shownEyes) return;
            _shownEyes = state;
            for (var i = 0; i < eyes.Length; i++) if (eyes[i] != null)
                Fx.SetColor(eyes[i],
                    state == 2 ? Palette.Danger2 : (state == 1 ? Palette.Rime5 : Palette.Fire5));
        }
    }
}
