/*
 * Drives one enemy machine whose behaviour branches on its serialized kind. ServerTick steps a
 * small state machine (roam, chase, flee, windup, recover) that yields a desired velocity, smooths
 * it into motion and, when a windup expires, resolves that kind's strike. Animate reads the
 * replicated State to pose wheels, legs, arm, lamp and body. Area attacks fix an impact point when
 * the windup starts and telegraph it to all clients. They then damage the active vehicle if it is
 * inside the radius when the strike lands. SpawnCaravanHeading and SpawnLootMultiplier are read
 * once in OnSpawned, so they must be set before spawning.
 */
using System.Collections;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The corrupted machines, in four kinds: carts that flee the car, walkers
    /// that kick, welders that lob slag from range and diggers that slam the
    /// ground. The server runs their movement, attacks and loot; every client
    /// gets the effects by RPC.
    ///
    /// All kinds share the rust paint mapped from palette indices and a
    /// telegraph before any area damage.
    /// </summary>
    public sealed class RustMech : EnemyBase
    {
        public enum Mode : byte { Roam, Chase, Flee, Windup, Recover }
        /// <summary>
        /// Replicated to every peer but writable only by the server; Animate picks poses and
        /// colours from it alone, so clients never need the timers that drive the transitions.
        /// </summary>
        public readonly NetworkVariable<Mode> State =
            new(Mode.Roam, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        [SerializeField] private EnemyKind kind = EnemyKind.Cart;
        [SerializeField] private float moveSpeed = 2.4f;
        [SerializeField] private Transform[] wheels = System.Array.Empty<Transform>();
        [SerializeField] private Transform legLeft, legRight, arm;
        [SerializeField] private Renderer lamp;
        [SerializeField] private Renderer smokestack;

        /// <summary>
        /// A cart panics when the car comes within 11 units but calms only beyond 16 and after its
        /// 1.5 s scare, so it does not flicker between Roam and Flee at a single distance.
        /// </summary>
        private const float CartFleeRadius = 11f;
        private const float CartCalmRadius = 16f;
        private const float WalkerReach = 0.55f;
        private const float WalkerDamage = 4f;
        /// <summary>
        /// Welder band: it closes in above 14, backs off below 9 and circles in between, and may
        /// fire anywhere up to 16. For example, at distance 15 with the cooldown over it winds up
        /// instead of stepping closer.
        /// </summary>
        private const float WelderMin = 9f, WelderMax = 14f, WelderRange = 16f;
        private const float WelderAimTime = 1.0f, WelderFlight = 0.6f, WelderRadius = 2f, WelderDamage = 8f;
        private const float DiggerReach = 1.4f, DiggerRadius = 3f, DiggerDamage = 12f;

        public float SpawnLootMultiplier { get; set; } = 1f;

        /// <summary>
        /// _stateUntil ends the current timed mode (Windup, Recover, or Flee's minimum time),
        /// _nextAttackAt gates the next windup and _nextTurnAt the next random roam turn; all are
        /// compared with Time.time.
        /// </summary>
        private float _stateUntil, _nextAttackAt, _nextTurnAt;
        private Vector3 _roamDirection, _impact;
        private float _strafeSign = 1f, _wheelAngle;
        /// <summary>
        /// Copied from SpawnLootMultiplier in OnSpawned, so changing the property after spawn does
        /// not change drops.
        /// </summary>
        private float _loot = 1f;
        private Vector3 _caravan;
        /// <summary>
        /// Health at spawn; any drop below it counts as being hit and breaks a convoy machine out
        /// of formation.
        /// </summary>
        private float _spawnHealth;

        /// <summary>Heading of the convoy it spawns in; zero when it spawns on its own.</summary>
        public Vector3 SpawnCaravanHeading { get; set; }

        public override EnemyKind Kind => kind;
        protected override bool FrostForm => false;

        protected override Vector3 DeathPoint =>
            transform.position + Vector3.up * (kind == EnemyKind.Digger ? 1.4f : 0.7f);

        protected override void OnSpawned()
        {
            _loot = SpawnLootMultiplier;
            // Normalizing gives length 1 or 0, so each later sqrMagnitude > 0.5 test is a plain
            // yes/no for convoy membership.
            _caravan = Flat(SpawnCaravanHeading).normalized;
            _spawnHealth = health;
            // Seeded by the network id, so every peer derives the same strafe side and roam
            // heading for the same machine; the cast to int keeps only the id's low bits.
            var rng = new System.Random((int)NetworkObjectId);
            _strafeSign = rng.Next(2) == 0 ? 1f : -1f;
            var heading = (float)rng.NextDouble() * 360f;
            _roamDirection = _caravan.sqrMagnitude > 0.5f
                ? _caravan
                : Quaternion.Euler(0f, heading, 0f) * Vector3.forward;
            // Gives a fresh spawn 1.5 s before its first windup can start.
            _nextAttackAt = Time.time + 1.5f;
            // Carts and convoy members start roaming; every other kind goes straight to Chase.
            if (IsServer)
                State.Value = kind == EnemyKind.Cart || _caravan.sqrMagnitude > 0.5f
                    ? Mode.Roam : Mode.Chase;
            ApplyPaint();
        }

        private bool InCaravan => _caravan.sqrMagnitude > 0.5f;

        private void ApplyPaint()
        {
            // A paint index of zero leaves the authored colours untouched.
            if (Paint.Value == 0) return;
            var paint = DayPlan.RustPaint(Paint.Value);
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterial;
                // Only materials whose name contains rust and that expose the base colour are
                // tinted, blended 75% toward the palette colour so a quarter of the original
                // remains.
                if (m == null || !m.name.Contains("rust") || !m.HasProperty(Fx.BaseColorId)) continue;
                Fx.SetColor(r, Color.Lerp(m.GetColor(Fx.BaseColorId), paint, 0.75f));
            }
        }

        protected override IEnemyTarget PickTarget(Vector3 position)
        {
            // A cart never attacks; it only runs from the car.
            if (kind == EnemyKind.Cart) return null;
            var car = VehicleController.Active;
            return car != null && car.IsTargetable ? car : null;
        }

        protected override void ServerTick(float dt)
        {
            var position = transform.position;
            var speed = moveSpeed * SpeedMultiplier;
            var seek = Vector3.zero;

            switch (State.Value)
            {
                case Mode.Roam: seek = Roam(position, speed); break;
                case Mode.Flee: seek = Flee(position, speed); break;
                case Mode.Chase: seek = Chase(position, speed); break;
                case Mode.Windup:
                    if (Time.time >= _stateUntil) Strike(position);
                    break;
                case Mode.Recover:
                    if (Time.time >= _stateUntil)
                        State.Value = kind == EnemyKind.Cart ? Mode.Roam : Mode.Chase;
                    break;
            }

            // Separation and obstacle avoidance are added only while the machine wants to move, so
            // one standing in windup or at reach is not nudged by its neighbours.
            if (seek.sqrMagnitude > 0.01f)
            {
                // Diggers keep a wider 2.2 spacing than the other kinds' 1.2, and the separation
                // push is weighted double.
                seek += Separation(position, kind == EnemyKind.Digger ? 2.2f : 1.2f) * 2f;
                seek += Avoidance(position, seek, speed);   // hills and houses
            }
            // Velocity eases toward the clamped seek at 9 units/s². With moveSpeed 2.4 and a
            // multiplier of 1, the cap is 4.56, the same as Flee's 1.9× speed. At dt 0.02, each
            // tick changes velocity by at most 0.18.
            velocity = Vector3.MoveTowards(velocity, Vector3.ClampMagnitude(seek, speed * 1.9f), 9f * dt);
            position += velocity * dt;
            // Facing is frozen during windup so the machine keeps pointing where the attack was
            // aimed.
            if (velocity.sqrMagnitude > 0.05f && State.Value != Mode.Windup)
                transform.rotation = Quaternion.LookRotation(Flat(velocity));
            // Pushes out of the car first, then out of the base, and finally pins the machine to
            // ground height zero.
            PushOutOfVehicle(ref position, out _);
            position = PushOutOfBase(position);
            position.y = 0f;
            transform.position = position;
        }

        private Vector3 Roam(Vector3 position, float speed)
        {
            if (InCaravan)
            {
                var vehicle = VehicleController.Active;
                // Being hurt or the car coming close breaks it out of the convoy.
                var struck = health < _spawnHealth || (vehicle != null && vehicle.IsTargetable &&
                    Flat(vehicle.transform.position - position).magnitude < 14f);
                // Non-cart kinds drop the convoy and return no motion this tick; the next tick
                // runs Chase.
                if (struck && kind != EnemyKind.Cart)
                {
                    _caravan = Vector3.zero;
                    State.Value = Mode.Chase;
                    return Vector3.zero;
                }
                // A struck cart only leaves the convoy and falls through to normal roaming below,
                // which may switch it to Flee at once. An unstruck convoy member follows the
                // heading at 75% speed, swaying up to ±12° with a per-id phase.
                if (struck && kind == EnemyKind.Cart)
                    _caravan = Vector3.zero;
                else
                    return Quaternion.Euler(0f, Mathf.Sin(Time.time * 0.4f + NetworkObjectId) * 12f, 0f)
                           * _caravan * speed * 0.75f;
            }
            // Every 1.8–3.8 s the roam heading turns by up to 120° either way, using Unity's
            // shared Random rather than the seeded one.
            if (Time.time >= _nextTurnAt)
            {
                _nextTurnAt = Time.time + Random.Range(1.8f, 3.8f);
                _roamDirection = Quaternion.Euler(0f, Random.Range(-120f, 120f), 0f) * _roamDirection;
            }

            var car = VehicleController.Active;
            // Only a roaming cart outside a convoy reacts here; the Flee switch steers from the
            // next tick, while this tick still returns the roam step.
            if (kind == EnemyKind.Cart && car != null && car.IsTargetable &&
                Flat(car.transform.position - position).magnitude < CartFleeRadius)
            {
                State.Value = Mode.Flee;
                AttackSoundRpc(position);
                _stateUntil = Time.time + 1.5f;
            }
            return _roamDirection * speed * 0.8f;
        }

        private Vector3 Flee(Vector3 position, float speed)
        {
            var car = VehicleController.Active;
            // Losing the car sends it back to roaming with no motion this tick.
            if (car == null) { State.Value = Mode.Roam; return Vector3.zero; }

            var away = Flat(position - car.transform.position);
            // Only settles once far enough away and the scare has run its time.
            if (away.magnitude > CartCalmRadius && Time.time >= _stateUntil)
            {
                _roamDirection = away.normalized;
                State.Value = Mode.Roam;
            }
            // Runs jinking, not in a straight line — readable as "it saw you".
            var jink = Mathf.Sin(Time.time * 5f + NetworkObjectId) * 40f;
            // Swings ±40° around straight-away at 1.9× speed, matching the velocity cap in
            // ServerTick.
            return Quaternion.Euler(0f, jink, 0f) * away.normalized * speed * 1.9f;
        }

        private Vector3 Chase(Vector3 position, float speed)
        {
            var target = CurrentTarget(position);
            // With nothing to chase it moves as if roaming.
            if (target == null) return Roam(position, speed);
            var point = TargetMath.ClosestPoint(target, position);
            var to = Flat(point - position);
            // All reach constants below are compared with this distance, which already has
            // bodyRadius subtracted.
            var distance = TargetMath.Distance(target, position) - bodyRadius;
            // Falls back to the current facing when the target point is on top of the machine,
            // avoiding normalizing a zero vector.
            var dir = to.sqrMagnitude > 0.0001f ? to.normalized : transform.forward;

            switch (kind)
            {
                case EnemyKind.Welder:
                    // Keeps its range, aims where the car is going, and announces.
                    Face(point, position);
                    if (distance <= WelderRange && Time.time >= _nextAttackAt)
                    {
                        _impact = AimPoint(target, position);
                        BeginWindup(WelderAimTime);
                        // The marker lasts aim time plus flight, 1.6 s in all, which covers the
                        // whole wait until the impact is resolved.
                        TelegraphRpc(_impact, WelderAimTime + WelderFlight, WelderRadius);
                        return Vector3.zero;
                    }
                    if (distance > WelderMax) return dir * speed;
                    if (distance < WelderMin) return -dir * speed;
                    // Circles sideways at half speed; the side flips after each shot in Strike.
                    return Vector3.Cross(Vector3.up, dir) * (_strafeSign * speed * 0.5f);
                case EnemyKind.Digger:
                    if (distance <= DiggerReach && Time.time >= _nextAttackAt)
                    {
                        _impact = point;
                        BeginWindup(1f);
                        TelegraphRpc(_impact, 1f, DiggerRadius);
                        return Vector3.zero;
                    }
                    // Stops closing once within 0.84, 60% of its reach, yet can still start a
                    // strike anywhere up to 1.4.
                    return distance > DiggerReach * 0.6f ? dir * speed : Vector3.zero;
                default:
                    // The walker's windup stores no impact point; its hit is checked against the
                    // car's position when the windup ends.
                    if (distance <= WalkerReach && Time.time >= _nextAttackAt)
                    {
                        BeginWindup(0.6f);     // the walker's kick, shorter
                        return Vector3.zero;
                    }
                    return distance > WalkerReach * 0.5f ? dir * speed : Vector3.zero;
            }
        }

        private void BeginWindup(float duration)
        {
            // Stops the machine dead so the windup happens in place; _stateUntil is what the
            // Windup case in ServerTick waits on.
            velocity = Vector3.zero;
            State.Value = Mode.Windup;
            AttackSoundRpc(transform.position);
            _stateUntil = Time.time + duration;
        }

        private void Strike(Vector3 position)
        {
            var car = VehicleController.Active;
            switch (kind)
            {
                case EnemyKind.Welder:
                    // Throws from the arm when one is assigned, otherwise from 1.4 above the feet.
                    var from = arm != null ? arm.position : position + Vector3.up * 1.4f;
                    ThrowRpc(from, _impact, WelderFlight);
                    // Damage is applied after the 0.6 s flight, in step with the slag visual. The
                    // car is tested at that moment, so it can drive out of the marked circle.
                    StartCoroutine(ImpactAfter(_impact, WelderFlight, WelderRadius, WelderDamage));
                    // A 3.5–4.5 s cooldown, counted from the throw.
                    _nextAttackAt = Time.time + Random.Range(3.5f, 4.5f);
                    _strafeSign = -_strafeSign;
                    break;
                case EnemyKind.Digger:
                    // The digger hits at once, at the point chosen when its windup began.
                    ServerImpact(_impact, DiggerRadius, DiggerDamage);
                    SlamRpc(_impact);
                    _nextAttackAt = Time.time + 2.6f;
                    break;
                default:
                    // The walker rechecks reach with 0.4 extra slack, so a car that shifted
                    // slightly during the 0.6 s kick is still hit, and one that left takes
                    // nothing.
                    if (car != null && car.IsTargetable &&
                        TargetMath.Distance(car, position) - bodyRadius <= WalkerReach + 0.4f)
                    {
                        var point = TargetMath.ClosestPoint(car, position) + Vector3.up * 0.8f;
                        car.Systems.ServerDamage(WalkerDamage * DamageMultiplier);
                        KickRpc(point);
                    }
                    _nextAttackAt = Time.time + 1.3f;
                    break;
            }
            // Every strike ends in Recover, lasting 1.4 s for a digger and 0.7 s for the rest.
            // After it, ServerTick returns the machine to Chase, or to Roam for a cart.
            State.Value = Mode.Recover;
            _stateUntil = Time.time + (kind == EnemyKind.Digger ? 1.4f : 0.7f);
        }

        /// <summary>So a welder's shot lands where the car is heading, not where it was.</summary>
        private Vector3 AimPoint(IEnemyTarget target, Vector3 position)
        {
            var point = TargetMath.ClosestPoint(target, position);
            if (target is VehicleController car)
            {
                // Leads by 0.88 s of the car's flattened networked velocity. At 10 units/s
                // straight ahead, the aim lands 8.8 units in front of the car's centre. Targets
                // that are not vehicles keep their closest point.
                var v = Flat(car.NetVelocity.Value);
                point = car.transform.position + v * 0.88f;
            }
            // Flattened to ground level, matching the marker.
            point.y = 0f;
            return point;
        }

        private IEnumerator ImpactAfter(Vector3 point, float delay, float radius, float damage)
        {
            yield return new WaitForSeconds(delay);
            ServerImpact(point, radius, damage);
        }

        private void ServerImpact(Vector3 point, float radius, float damage)
        {
            var car = VehicleController.Active;
            // Only the active vehicle can take area damage, scaled by DamageMultiplier like the
            // walker's kick.
            if (car != null && car.IsTargetable && TargetMath.Distance(car, point) <= radius)
                car.Systems.ServerDamage(damage * DamageMultiplier);
        }

        // The day plan's loot, scaled.

        protected override void OnServerKilled(Vector3 at)
        {
            var net = NetBootstrap.Instance;
            // Without a network bootstrap instance no loot is dropped.
            if (net == null) return;
            var ground = Flat(at);
            // Scrap amount comes from the kind and the spawn loot multiplier; a result of zero or
            // less spawns no scrap.
            var scrap = EnemyInfo.ScrapDrop(kind, _loot);
            if (scrap > 0) net.ServerSpawnLoot(LootKind.Scrap, scrap, ground);
            // Fuel is a separate roll against the kind's chance, independent of the scrap drop.
            if (Random.value < EnemyInfo.FuelChance(kind))
            {
                // A random direction scaled to 1.3 units, so the canister lands on a ring around
                // the scrap rather than on top of it.
                var spot = Random.insideUnitCircle.normalized * 1.3f;
                net.ServerSpawnLoot(LootKind.Fuel, HeatModel.FuelPerCanister, ground + new Vector3(spot.x, 0f, spot.y));
            }
        }

        /// <summary>Server: shuts the machine down with a puff of smoke and despawns it.</summary>
        public void ServerShutDown()
        {
            // Returns early on clients and on an object that is no longer spawned.
            if (!IsServer || !IsSpawned) return;
            // The smoke RPC is sent before Despawn, while the object is still spawned.
            ShutDownRpc(transform.position);
            NetworkObject.Despawn();
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ShutDownRpc(Vector3 at)
        {
            Fx.Burst(at + Vector3.up * .8f, Palette.Dusk3, 6);   // cold smoke, no light
            Fx.Burst(at + Vector3.up * .5f, Palette.Rust2, 4);
        }

        /// <summary>
        /// Draws the ground circle on every peer for the given duration; the damage itself is
        /// resolved only in ServerImpact.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void TelegraphRpc(Vector3 at, float duration, float radius)
            => Fx.GroundMarker(at, radius, duration, Palette.Fire4);

        [Rpc(SendTo.ClientsAndHost)]
        private void ThrowRpc(Vector3 from, Vector3 to, float flight)
            => Fx.Slag(from, to, flight, WelderRadius);

        [Rpc(SendTo.ClientsAndHost)]
        private void KickRpc(Vector3 at)
        {
            Fx.Burst(at, Palette.Rust4, 4);
            Fx.ShakeNear(at, 1f, 0.06f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void SlamRpc(Vector3 at)
        {
            Fx.Burst(at + Vector3.up * 0.3f, Palette.Ice7, 10);
            Fx.Burst(at + Vector3.up * 0.3f, Palette.Rust3, 6);
            Fx.ShakeNear(at, 2.5f, 0.15f);
        }

        /// <summary>
        /// The burst size follows body size: 2.4 for a digger, 0.9 for a cart, 1.3 for the rest.
        /// </summary>
        protected override void OnDiedFx(Vector3 at) =>
            Fx.ScrapBurst(at, kind == EnemyKind.Digger ? 2.4f : kind == EnemyKind.Cart ? 0.9f : 1.3f);

        protected override void Animate()
        {
            if (view == null) return;
            // Time is floored to twelfths of a second and offset by animPhase, so poses step at 12
            // frames a second.
            var t = Mathf.Floor(Time.time * 12f) / 12f + animPhase;   // stop-motion
            bool moving = State.Value == Mode.Roam || State.Value == Mode.Chase || State.Value == Mode.Flee;
            // The bob alternates between 0 and 0.04 every tenth of t while moving.
            float bob = moving ? Mathf.Floor(t * 10f) % 2f * 0.04f : 0f;
            float rock = State.Value == Mode.Windup ? Mathf.Sin(t * 40f) * 4f : 0f;

            view.localPosition = new Vector3(0f, bob, 0f);
            view.localRotation = Quaternion.Euler(
                State.Value == Mode.Windup ? -10f : State.Value == Mode.Flee ? 8f : 0f, 0f, rock);

            // Wheels turn 360°/s while moving, twice that when fleeing, but are shown snapped to
            // 45° steps: 8 visible steps a second, or 16 in flight.
            _wheelAngle += (moving ? 360f : 0f) * Time.deltaTime * (State.Value == Mode.Flee ? 2f : 1f);
            var snapped = Mathf.Floor(_wheelAngle / 45f) * 45f;
            foreach (var w in wheels)
                if (w != null) w.localRotation = Quaternion.Euler(snapped, 0f, 0f);

            // The legs swing only while moving; a walker's right leg cocks back
            // for the kick during its windup.
            float walk = moving ? Mathf.Sin(t * 7f) * 28f : 0f;
            if (legLeft != null) legLeft.localRotation = Quaternion.Euler(walk, 0f, 0f);
            if (legRight != null)
                legRight.localRotation = Quaternion.Euler(
                    State.Value == Mode.Windup && kind == EnemyKind.Walker ? -70f : -walk, 0f, 0f);

            if (arm != null)
            {
                float swing = State.Value == Mode.Windup
                    ? (kind == EnemyKind.Digger ? -95f : -55f)
                    : State.Value == Mode.Recover ? 20f
                    : Mathf.Sin(t * 3f) * 6f;
                arm.localRotation = Quaternion.Euler(swing, 0f, 0f);
            }

            // Cycles on and off eight times a second, driving the windup lamp and the smokestack
            // flicker.
            bool blink = Mathf.Repeat(Time.time * 8f, 1f) > 0.5f;
            if (lamp != null)
                Fx.SetColor(lamp, State.Value == Mode.Windup
                    ? (blink ? Palette.Danger3 : Palette.Fire6) : State.Value == Mode.Flee ? Palette.Fire7 : Palette.Fire5);
            if (smokestack != null)
                Fx.SetColor(smokestack, moving && blink ? Palette.Dusk3 : Palette.Dusk1);

            // Body colour is recomputed each frame from the paint index; a flash overrides it, and
            // a windup tints it 30% toward fire.
            var paint = DayPlan.RustPaint(Paint.Value);
            if (body != null)
                Fx.SetColor(body, IsFlashing ? Palette.Fire7
                    : State.Value == Mode.Windup ? Color.Lerp(paint, Palette.Fire7, 0.3f) : paint);
        }
    }
}
