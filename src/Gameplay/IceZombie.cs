/*
 * Drives a melee enemy on the server as a timed state machine. It walks toward its current target,
 * starts a windup when within reach, lands the hit only if the target is still close when the
 * windup ends, then recovers before walking again. A car driving into it from the front fast
 * enough knocks it back. The state is a network variable that Animate reads to pose and tint the
 * body, while hit and bump effects go out through RPCs.
 */
using GarteTo.Core;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    public sealed class IceZombie : EnemyBase
    {
        public enum Mode : byte { Walk, Windup, Recover, Knocked }

        /// <summary>
        /// Reach is measured from the body's edge: target distance minus bodyRadius.
        /// </summary>
        private const float AttackReach = 0.45f;
        private const float BumpSpeed = 2.5f;

        public readonly NetworkVariable<Mode> State = new NetworkVariable<Mode>();

        [SerializeField] private float walkSpeed = 2.2f;
        [SerializeField] private float attackDamage = 5f;
        [SerializeField] private float windupTime = 0.45f;
        [SerializeField] private float recoverTime = 0.8f;
        [SerializeField] private Transform armLeft;
        [SerializeField] private Transform armRight;

        /// <summary>
        /// Absolute Time.time deadline for the timed states, written only by Begin.
        /// </summary>
        private float _stateUntil;
        /// <summary>
        /// Held from windup start until the swing resolves or a car knock clears it.
        /// </summary>
        private IEnemyTarget _swingTarget;

        public override EnemyKind Kind => EnemyKind.Zombie;

        protected override void ServerTick(float dt)
        {
            Vector3 pos = transform.position;
            float speed = walkSpeed * SpeedMultiplier;

            switch (State.Value)
            {
                case Mode.Walk:
                    IEnemyTarget target = CurrentTarget(pos);
                    Vector3 step = Vector3.zero;
                    if (target != null)
                    {
                        // With distance 1.0 and bodyRadius 0.5, gap is 0.5, which is above 0.45,
                        // so the zombie keeps walking.
                        float gap = TargetMath.Distance(target, pos) - bodyRadius;
                        if (gap <= AttackReach)
                        {
                            // arm snap
                            _swingTarget = target;
                            Begin(Mode.Windup, windupTime);
                            AttackSoundRpc(pos);
                            velocity = Vector3.zero;
                            // Leaving here skips the movement code below, so the zombie stops
                            // where it is, but vehicle and base push-out still run.
                            break;
                        }
                        Vector3 toward = Flat(TargetMath.ClosestPoint(target, pos) - pos);
                        float distance = toward.magnitude;
                        // Directions shorter than 0.01 give zero, which avoids dividing by a
                        // near-zero length.
                        step = (distance > 0.01f ? toward / distance : Vector3.zero) * speed;
                        step += Separation(pos, 0.9f) * 2f;
                        step += Avoidance(pos, step, speed, target);
                    }

                    // Velocity eases toward the capped step at 8 units/s per second. With no
                    // target, step stays zero and the zombie slows to a halt.
                    velocity = Vector3.MoveTowards(velocity, Vector3.ClampMagnitude(step, speed), 8f * dt);
                    pos += velocity * dt;
                    // Turning only above this speed keeps LookRotation away from near-zero
                    // vectors.
                    if (velocity.sqrMagnitude > 0.05f) transform.rotation = Quaternion.LookRotation(Flat(velocity));
                    break;

                case Mode.Windup:
                    if (_swingTarget != null && _swingTarget.IsTargetable)
                        Face(TargetMath.ClosestPoint(_swingTarget, pos), pos);

                    if (Time.time >= _stateUntil)
                    {
                        // The whiff check happens at the end of the windup: the target
                        // may have moved out, died, or become untargetable meanwhile.
                        if (_swingTarget != null && _swingTarget.IsTargetable
                            && TargetMath.Distance(_swingTarget, pos) - bodyRadius <= AttackReach + 0.4f)
                        {
                            // The end check allows a gap of 0.85, which is 0.4 more than the 0.45
                            // that started the windup. A target that edged slightly away is still
                            // hit.
                            Vector3 impact = TargetMath.ClosestPoint(_swingTarget, pos) + Vector3.up * 1.2f;
                            _swingTarget.ServerTakeHit(attackDamage * DamageMultiplier, impact);
                            HitRpc(impact);
                        }
                        // Cleared whether the swing landed or whiffed, so a later windup never
                        // reuses a stale target.
                        _swingTarget = null;
                        Begin(Mode.Recover, recoverTime);
                    }
                    break;

                case Mode.Recover:
                    if (Time.time >= _stateUntil) State.Value = Mode.Walk;
                    break;

                case Mode.Knocked:
                    // The slide decays at 12 units/s per second. A 5.5 launch stops after about
                    // 0.46s, inside the 0.7s knock.
                    velocity = Vector3.MoveTowards(velocity, Vector3.zero, 12f * dt);
                    pos += velocity * dt;
                    if (Time.time >= _stateUntil) State.Value = Mode.Walk;
                    break;
            }

            // The car is solid, and a fast hit from its front knocks the zombie off its feet.
            pos = ResolveVehicle(pos);
            pos = PushOutOfBase(pos);
            // Movement stays on the ground plane whatever the push-outs returned.
            pos.y = 0f;
            transform.position = pos;
        }

        /// <summary>
        /// Sets the state and its deadline together; ServerTick compares Time.time against
        /// _stateUntil to leave timed states.
        /// </summary>
        private void Begin(Mode mode, float duration)
        {
            State.Value = mode;
            _stateUntil = Time.time + duration;
        }

        private Vector3 ResolveVehicle(Vector3 position)
        {
            if (!PushOutOfVehicle(ref position, out Vector3 normal)) return position;
            // Only contact whose normal is exactly forward counts, and an already knocked zombie
            // is not re-launched.
            if (normal != Vector3.forward || State.Value == Mode.Knocked) return position;

            VehicleController v = VehicleController.Active;
            // Forward speed is signed, so a reversing car gives a negative value and never bumps.
            float speed = Vector3.Dot(v.NetVelocity.Value, v.transform.forward);
            if (speed <= BumpSpeed) return position;

            // It hit us — knocked off its feet, away from the car.
            float side = v.transform.InverseTransformPoint(position).x >= 0f ? 1f : -1f;
            // At a speed of 6, the zombie is launched 5.5 forward and 2.5 to whichever side of the
            // car it was on.
            velocity = v.transform.forward * (speed * 0.5f + BumpSpeed) + v.transform.right * (side * BumpSpeed);
            velocity.y = 0f;
            _swingTarget = null;
            Begin(Mode.Knocked, 0.7f);
            BumpedRpc(position + Vector3.up * 0.5f);
            return position;
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void HitRpc(Vector3 at)
        {
            Fx.Burst(at, Palette.Ice7, 4);
            Fx.ShakeNear(at, 1f, 0.08f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void BumpedRpc(Vector3 at) => Fx.Burst(at, Palette.Ice8, 5);

        protected override void Animate()
        {
            if (view == null) return;

            // Time snaps to twelfths of a second for a stepped look, and animPhase desynchronises
            // zombies from each other.
            float t = Mathf.Floor(Time.time * 12f) / 12f + animPhase;
            float bob = 0f;
            float armAngle = -80f;

            switch (State.Value)
            {
                case Mode.Walk:
                    bob = Mathf.Abs(Mathf.Sin(t * 5f)) * 0.06f;
                    armAngle = -80f + Mathf.Sin(t * 5f) * 8f;
                    break;
                case Mode.Windup:
                    armAngle = -160f;   // the snap
                    break;
                case Mode.Recover:
                    armAngle = -30f;
                    break;
                case Mode.Knocked:
                    armAngle = -120f;
                    break;
            }

            view.localPosition = new Vector3(0f, bob, 0f);
            view.localRotation = State.Value == Mode.Knocked ? Quaternion.Euler(-20f, 0f, 0f) : Quaternion.identity;
            if (armLeft != null) armLeft.localRotation = Quaternion.Euler(armAngle, 0f, 0f);
            // While walking, the right arm runs 12 degrees out of step with the left.
            if (armRight != null) armRight.localRotation = Quaternion.Euler(armAngle + (State.Value == Mode.Walk ? 12f : 0f), 0f, 0f);
            // A flash overrides all other tints, and the windup uses its own warning colour pair.
            if (body != null)
                Fx.SetColor(body, IsFlashing ? Palette.Ice8 : (State.Value == Mode.Windup ? FormColor(Palette.Rust3, Palette.Rime3) : FormColor(Palette.Olive1, Palette.Ice5)));
        }
    }
}
