/*
 * Drives a ranged enemy on the server through Move, Aim and Recover. Move holds a distance band to
 * the target's closest point, strafing inside it. When the target is within FireRange and the
 * cooldown has passed, Move locks an impact point, broadcasts a ground ring and enters Aim. Aim
 * faces that fixed point for AimTime, then sends the throw visuals and starts a coroutine that
 * applies area damage after FlightTime. It also resets the cooldown, flips the strafe direction
 * and enters a short Recover. After every mode the position is pushed out of the vehicle and the
 * base and kept on the ground.
 */
using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The artillery: holds back, marks a red ground ring at the target, throws a 0.9-second lobbed glob
    /// at it after a one-second aim, then reloads on a cooldown.
    /// </summary>
    public sealed class Spitter : EnemyBase
    {
        public enum Mode : byte { Move, Aim, Recover }

        /// <summary>
        /// One radius is shared by the marker, the glob visual and the damage check.
        /// </summary>
        public const float ImpactRadius = 2.6f;

        private const float PreferredMin = 9f;
        private const float PreferredMax = 14f;
        private const float FireRange = 17f;
        private const float AimTime = 1.0f;
        private const float FlightTime = 0.9f;
        /// <summary>
        /// The cooldown counts from the throw, so throws are at least 4.2 s apart: 3.2 s of
        /// cooldown plus 1.0 s of aim.
        /// </summary>
        private const float Cooldown = 3.2f;
        private const float VehicleDamage = 25f;
        private const float StructureDamage = 30f;

        [SerializeField] private Renderer sac;
        [SerializeField] private Transform mouth;
        [SerializeField] private float moveSpeed = 3.2f;

        public readonly NetworkVariable<Mode> State = new(Mode.Move, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private float _strafeSign = 1f;
        private float _stateUntil;
        private float _nextShotAt;
        private Vector3 _impact;

        public override EnemyKind Kind => EnemyKind.Spitter;

        protected override void OnSpawned()
        {
            // Even ids start strafing one way and odd ids the other.
            _strafeSign = NetworkObjectId % 2 == 0 ? 1f : -1f;
            // The first shot comes no earlier than 1.5 s after spawning.
            _nextShotAt = Time.time + 1.5f;
        }

        protected override void ServerTick(float dt)
        {
            var position = transform.position;
            float speed = moveSpeed * SpeedMultiplier;
            var target = CurrentTarget(position);

            switch (State.Value)
            {
                case Mode.Move:
                    Vector3 desired = Vector3.zero;
                    if (target != null)
                    {
                        Vector3 point = TargetMath.ClosestPoint(target, position);
                        Vector3 toward = Flat(point - position);
                        float distance = toward.magnitude;
                        // Falls back to forward when standing on the point.
                        Vector3 direction = distance > 0.01f ? toward / distance : Vector3.forward;

                        // Hold the band; strafe across it.
                        if (distance > PreferredMax) desired = direction * speed;
                        else if (distance < PreferredMin) desired = -direction * speed;
                        else desired = Vector3.Cross(Vector3.up, direction) * (_strafeSign * speed * 0.4f);

                        // Inside the band the strafe runs at 0.4 × speed, which is 1.28 at
                        // moveSpeed 3.2 and a multiplier of 1. Separation and avoidance are added
                        // in all three cases.
                        desired += Separation(position, 1.4f) * 2f;
                        desired += Avoidance(position, desired, speed, target);
                        Face(point, position);

                        // The range is measured to the target's closest point, the same distance
                        // used for the band.
                        if (distance <= FireRange && Time.time >= _nextShotAt)
                        {
                            // The impact is fixed from here on, so a target that moves during aim
                            // and flight can leave the ring.
                            _impact = AimPoint(target, position);
                            State.Value = Mode.Aim;
                            _stateUntil = Time.time + AimTime;
                            // Aim and Recover never add velocity, so it stands still until Move
                            // resumes.
                            velocity = Vector3.zero;
                            // The ring lasts 1.9 s, aim plus flight, and ends when the damage
                            // lands.
                            TelegraphRpc(_impact, AimTime + FlightTime);
                            AttackSoundRpc(position);
                            break;
                        }
                    }

                    velocity = Vector3.MoveTowards(velocity, Vector3.ClampMagnitude(desired, speed), 10f * dt);
                    position += velocity * dt;
                    break;

                case Mode.Aim:
                    // Face the locked impact point for the aim time, then throw.
                    Face(_impact, position);
                    if (Time.time >= _stateUntil)
                    {
                        // Without a mouth transform, the throw starts 1.2 units above the feet.
                        Vector3 from = mouth != null ? mouth.position : position + Vector3.up * 1.2f;
                        ThrowRpc(from, _impact, FlightTime);
                        // Damage is resolved when the coroutine resumes, whatever mode the spitter
                        // is in by then.
                        StartCoroutine(ImpactAfter(_impact, FlightTime));

                        _nextShotAt = Time.time + Cooldown;
                        _strafeSign = -_strafeSign;
                        State.Value = Mode.Recover;
                        _stateUntil = Time.time + 0.6f;
                    }
                    break;

                case Mode.Recover:
                    if (Time.time >= _stateUntil) State.Value = Mode.Move;
                    break;
            }

            // This runs after every mode, so an aiming or recovering spitter is still pushed
            // clear.
            PushOutOfVehicle(ref position, out _);
            position = PushOutOfBase(position);
            position.y = 0f;
            transform.position = position;
        }

        private Vector3 AimPoint(IEnemyTarget target, Vector3 position)
        {
            Vector3 point = TargetMath.ClosestPoint(target, position);
            if (target is VehicleController vehicle)
            {
                // Lead the truck by its current ground velocity.
                Vector3 drift = vehicle.NetVelocity.Value;
                drift.y = 0f;
                // For a vehicle, the closest point is replaced by the pivot plus 1.14 s of drift;
                // at 5 units/s east the aim point lands 5.7 units ahead.
                point = vehicle.transform.position + drift * 1.14f;
            }
            point.y = 0f;
            return point;
        }

        private System.Collections.IEnumerator ImpactAfter(Vector3 point, float delay)
        {
            yield return new WaitForSeconds(delay);
            ServerImpact(point);
        }

        private void ServerImpact(Vector3 point)
        {
            var vehicle = VehicleController.Active;
            // The vehicle's distance is checked at impact time against the locked point.
            if (vehicle != null && vehicle.IsTargetable && TargetMath.Distance(vehicle, point) <= ImpactRadius)
                vehicle.Systems.ServerDamage(VehicleDamage * DamageMultiplier);

            BaseStructure.ServerDamageInRadius(point, ImpactRadius, StructureDamage * DamageMultiplier);

            // The porter is tested against the same point and radius.
            if (BasePorter.Instance != null) BasePorter.Instance.ServerHitBy(point, ImpactRadius);
        }

        [Rpc(SendTo.Everyone)]
        private void TelegraphRpc(Vector3 at, float duration)
        {
            // Runs on every peer, visuals only.
            Fx.GroundMarker(at, ImpactRadius, duration, Palette.Danger2);
        }

        [Rpc(SendTo.Everyone)]
        private void ThrowRpc(Vector3 from, Vector3 to, float flight)
        {
            Fx.IceGlob(from, to, flight, ImpactRadius);
        }

        protected override void OnDiedFx(Vector3 at)
        {
            Fx.Burst(at + Vector3.up * 0.8f, Palette.Rime4, 8);
            Fx.Burst(at + Vector3.up * 0.5f, Palette.Ice6, 4);
        }

        protected override void Animate()
        {
            if (view == null) return;

            // Stepped idle bob.
            float t = Mathf.Floor(Time.time * 12f) / 12f + animPhase;
            // t advances in 1/12 s steps, and the bob reaches up to 0.05 only while moving.
            float bob = State.Value == Mode.Move ? Mathf.Abs(Mathf.Sin(t * 6f)) * 0.05f : 0f;
            view.localPosition = new Vector3(0f, bob, 0f);

            // Inflate in steps up to 1.25 while aiming.
            float inflate = State.Value == Mode.Aim
                ? 1f + 0.25f * Mathf.Floor(Mathf.Repeat(Time.time * 6f, 3f)) / 2f
                : 1f;
            // Floor(Repeat(Time.time·6, 3)) is 0, 1 or 2, each for 1/6 s, so the aim scale cycles
            // 1, 1.125 and 1.25 every 0.5 s.
            if (sac != null)
            {
                sac.transform.localScale = new Vector3(0.7f, 0.6f, 0.6f) * inflate;
                Fx.SetColor(sac, State.Value == Mode.Aim ? Palette.Rime5 : FormColor(Palette.Rust4, Palette.Rime4));
            }
            // The flash colour takes priority over the form blend.
            if (body != null) Fx.SetColor(body, IsFlashing ? Palette.Ice8 : FormColor(Palette.Olive1, Palette.Ice5));
        }
    }
}
