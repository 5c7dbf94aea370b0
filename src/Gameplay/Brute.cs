using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The heavy: walks, telegraphs with a wind-up, then charges in a straight line. Armored block with
    /// chunk arms and a slow walk. A vehicle it catches takes 50 and a hard knock. If it runs into a
    /// structure instead it smashes it for 70. Running into anything stuns it: a window where guns pile
    /// damage on.
    /// </summary>
    public sealed class Brute : EnemyBase
    {
        // Walks (walkSpeed field below). At 13 m it winds up for 0.8 s and charges at 15 m/s for up to 1.4 s.
        // A vehicle: 50 and a 1.1 s recover. A structure: 70. Any obstacle: a 2 s stun. After that a 2.5 s
        // cooldown before it may charge again.
        private const float ChargeTrigger = 13f;
        private const float TelegraphTime = 0.8f;
        private const float ChargeSpeed   = 15f;
        private const float ChargeMaxTime = 1.4f;
        private const float VehicleDamage = 50f;
        private const float StructureDamage = 70f;
        private const float StunTime      = 2f;
        private const float RecoverTime   = 1.1f;
        private const float Cooldown      = 2.5f;
        private const float KnockSpeed    = 6f;

        public enum Mode : byte { Walk, Telegraph, Charge, Stunned, Recover }

        public readonly NetworkVariable<Mode> State = new NetworkVariable<Mode>(Mode.Walk,
            NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        [SerializeField] private float walkSpeed = 2.4f;
        [SerializeField] private Renderer backPlate;
        [SerializeField] private Transform armLeft, armRight;   // chunk arms: swing on strides, thrust in the charge

        public override EnemyKind Kind => EnemyKind.Brute;
        /// <summary>
        /// While stunned it takes 1.5 times damage, so a 20-point hit lands as 30.
        /// </summary>
        protected override float IncomingDamageMultiplier => State.Value == Mode.Stunned ? 1.5f : 1f;
        protected override Vector3 DeathPoint => transform.position + Vector3.up * 1.2f;

        private Vector3 _chargeDirection;
        private float _stateUntil;
        private float _nextChargeAt;

        protected override void OnSpawned()
        {
            // The first charge can come no sooner than 2 s after spawning, even if it spawns
            // inside 13 m.
            _nextChargeAt = Time.time + 2f;
        }

        protected override void ServerTick(float dt)
        {
            Vector3 position = transform.position;

            switch (State.Value)
            {
                case Mode.Walk:
                {
                    IEnemyTarget target = CurrentTarget(position);
                    Vector3 goal = Vector3.zero;
                    float speed = walkSpeed * SpeedMultiplier;

                    if (target != null)
                    {
                        Vector3 point = TargetMath.ClosestPoint(target, position);
                        // A charge starts only inside ChargeTrigger and once the cooldown has
                        // passed; otherwise it keeps walking.
                        if (TargetMath.Distance(target, position) <= ChargeTrigger && Time.time >= _nextChargeAt)
                        {
                            Vector3 aim = point;
                            if (target is VehicleController vehicle)
                            { aim = vehicle.transform.position + Flat(vehicle.NetVelocity.Value) * 0.35f; } // lead, slight
                            _chargeDirection = Flat(aim - position).normalized;
                            // A zero vector normalizes to zero, so an aim point straight overhead
                            // would leave no direction; fall back to facing.
                            if (_chargeDirection.sqrMagnitude < 0.01f) _chargeDirection = transform.forward;
                            // It stands still through the wind-up; Telegraph never moves the
                            // position.
                            velocity = Vector3.zero;
                            Begin(Mode.Telegraph, TelegraphTime);
                            AttackSoundRpc(position);
                        }
                        else
                        {
                            Vector3 toGoal = Flat(point - position);
                            float distance = toGoal.magnitude;
                            // Inside bodyRadius + 0.5 of the target the goal stays zero, so it
                            // brakes to a stop instead of pushing in.
                            if (distance > bodyRadius + 0.5f)
                            {
                                goal = toGoal / Mathf.Max(distance, 0.01f) * speed;
                                goal += Separation(position, 1.8f) * 2f;
                                goal += Avoidance(position, goal, speed, target);
                            }

                            Face(point, position);
                        }
                    }

                    // Speed changes by at most 6 m/s per second, so going from 0 to the 2.4 m/s
                    // walk takes 0.4 s. The clamp stops separation and avoidance from exceeding
                    // walk speed. With no target it slows to a halt.
                    velocity = Vector3.MoveTowards(velocity, Vector3.ClampMagnitude(goal, speed), 6f * dt);
                    position += velocity * dt;
                    break;
                }

                case Mode.Telegraph:
                    // Wind-up: it rears and stops. This is the window the player uses to decide what to do.
                    transform.rotation = Quaternion.LookRotation(_chargeDirection);
                    // The charge direction was fixed at wind-up, so a target that moves during
                    // these 0.8 s is not followed.
                    if (Time.time >= _stateUntil) Begin(Mode.Charge, ChargeMaxTime);
                    break;

                case Mode.Charge:
                    position = Charge(position, dt);
                    break;

                case Mode.Stunned:
                case Mode.Recover:
                    if (Time.time >= _stateUntil)
                    {
                        // The cooldown starts when the stun or recover ends. After a stun, the
                        // next charge comes at least 2 + 2.5 = 4.5 s after impact.
                        _nextChargeAt = Time.time + Cooldown;
                        // Dropping the target makes it choose again after every charge.
                        ForgetTarget();
                        State.Value = Mode.Walk;
                    }
                    break;
            }

            // The hull is a wall no matter what state the brute is in.
            PushOutOfVehicle(ref position, out _);
            position = PushOutOfBase(position);
            // Enemies move on the ground plane only.
            position.y = 0;
            transform.position = position;
        }

        private Vector3 Charge(Vector3 position, float dt)
        {
            // At 15 m/s a 60 fps tick covers 0.25 m, and a full 1.4 s charge covers up to 21 m
            // when SpeedMultiplier is 1.
            float step = ChargeSpeed * SpeedMultiplier * dt;

            // A charge that catches a vehicle first: 50, a knock, and the brute ends up stopped next to it.
            VehicleController vehicle = VehicleController.Active;
            // The vehicle is checked before the sphere cast. A brute that reaches the vehicle
            // counts as a vehicle hit and recovers for 1.1 s instead of being stunned.
            if (vehicle != null && vehicle.IsTargetable
                && TargetMath.Distance(vehicle, position) <= bodyRadius + 0.4f)
            {
                vehicle.Systems.ServerDamage(VehicleDamage * DamageMultiplier);
                vehicle.KnockRpc(_chargeDirection * KnockSpeed);
                SmashRpc(TargetMath.ClosestPoint(vehicle, position) + Vector3.up * 1.2f, true);
                // The position is returned without the step, so it stops beside the hull.
                Begin(Mode.Recover, RecoverTime);
                return position;
            }

            // The cast starts 1 m up and reaches step + bodyRadius, so an obstacle is found before
            // the body enters it this tick. Triggers never stop a charge.
            if (Physics.SphereCast(position + Vector3.up * 1.0f, 0.7f, _chargeDirection, out RaycastHit hit,
                    step + bodyRadius, obstacleMask, QueryTriggerInteraction.Ignore))
            {
                BaseStructure structure = hit.collider.GetComponentInParent<BaseStructure>();
                // Any other obstacle still stuns it, but takes no damage and gets the lighter
                // burst.
                if (structure != null) structure.ServerTakeHit(StructureDamage * DamageMultiplier, hit.point, false);
                SmashRpc(hit.point, structure != null);

                Begin(Mode.Stunned, StunTime);
                return position;
            }

            // A charge that hits nothing ends in a short 0.66 s recover, then the same cooldown.
            if (Time.time >= _stateUntil)
            {
                Begin(Mode.Recover, 0.66f);
                return position;
            }

            return position + _chargeDirection * step;
        }

        private void Begin(Mode mode, float duration)
        {
            State.Value = mode;
            // Every timed state ends at _stateUntil, measured on the server's clock.
            _stateUntil = Time.time + duration;
        }

        #region Visuals ───────────────────────────────────────────────────────────

        [Rpc(SendTo.ClientsAndHost)]
        private void SmashRpc(Vector3 at, bool heavy)
        {
            // Effects run on every client and the host; no game state changes here.
            Fx.Burst(at, Palette.Ice7, heavy ? 10 : 6);
            Fx.ShakeNear(at, heavy ? 3f : 2f, 0.2f);
        }

        protected override void OnDiedFx(Vector3 at)
        {
            Fx.Burst(at, Palette.Ice6, 12);
            Fx.Burst(at + Vector3.up * 0.6f, Palette.Rime4, 6);
            Fx.ShakeNear(at, 2f, 0.15f);
        }

        protected override void Animate()
        {
            if (view == null) return;
            // Time is stepped to twelfths of a second, and animPhase keeps units from moving in
            // lockstep.
            float t = Mathf.Floor(Time.time * 12f) / 12f + animPhase;   // 12 fps, desynced per unit

            Mode mode = State.Value;
            float bob = mode == Mode.Walk ? Mathf.Abs(Mathf.Sin(t * 4f)) * 0.08f : 0f;
            float lean = mode switch { Mode.Charge => 25f, Mode.Telegraph => -12f, Mode.Stunned => Mathf.Sin(t * 9f) * 8f, _ => 0f };
            view.localPosition = new Vector3(0f, bob, 0f);
            view.localRotation = Quaternion.Euler(lean, 0f, 0f);

            // Chunk arms: swing on the strides while walking, thrust forward in the wind-up.
            float arms = mode switch { Mode.Telegraph => -150f, Mode.Charge => -60f, _ => -10f + Mathf.Sin(t * 4f) * 6f };
            if (armLeft != null) { armLeft.localRotation = Quaternion.Euler(arms, 0f, 0f); }
            if (armRight != null) { armRight.localRotation = Quaternion.Euler(arms, 0f, 0f); }

            // This flips eight times a second and is on for half of each cycle.
            bool flashOn = Mathf.Repeat(Time.time * 8f, 1f) > 0.5f;
            if (backPlate != null)
                Fx.SetColor(backPlate, mode switch
                {
                    Mode.Telegraph => flashOn ? Palette.Fire6 : Palette.Fire3,   // the wind-up strobes orange
                    Mode.Stunned => Palette.Rime5,                               // glowing = open for guns
                    _ => FormColor(Palette.Rust3, Palette.Rime3)
                });
            if (body != null)
                Fx.SetColor(body, IsFlashing ? Palette.Ice8 : mode == Mode.Stunned ? Palette.Ice5 : FormColor(Palette.Olive2, Palette.Ice5));
        }
        #endregion
    }
}
