/*
 * Drives a leaping enemy on the server through five modes held in the replicated State. In Seek it
 * steers on the ground toward its current target, a vehicle or a structure, until it is in leap
 * range. Windup then waits a fixed time, Leap arcs it onto a station socket or a structure latch
 * point, and Latched pins it there and applies ice and damage every tick. Stunned lets it coast to
 * rest and then returns it to Seek. _leapStructure chooses the structure or station path through
 * Windup, Leap and Latched, and Stun is the single exit that clears every latch field. Animate
 * reads only State, LatchedStation and _latchOffset.
 */
using GarteTo.Core;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The specialist: it telegraphs its leap, lands on a vehicle station or a structure, and ices and
    /// damages whatever it holds. Turning the vehicle faster than <b>100°/s</b> shakes it off and stuns it
    /// for a second.
    /// </summary>
    public sealed class Shardling : EnemyBase
    {
        /// <summary>
        /// Leap and Latched are the only modes that IsGrounded treats as off the ground.
        /// </summary>
        public enum Mode : byte { Seek, Windup, Leap, Latched, Stunned }

        private const float WindupTime = 0.30f;
        private const float LeapTime = 0.35f;
        private const float LeapTriggerDistance = 3.6f;
        private const float StructureLeapDistance = 1.6f;
        /// <summary>
        /// Compared against the absolute NetYawRate, so turning either way shakes it off.
        /// </summary>
        private const float ShakeOffYawRate = 100f;
        /// <summary>
        /// The per-second rates are multiplied by dt each tick; at dt 0.02 a station gains 0.002
        /// ice per tick.
        /// </summary>
        private const float IcePerSecond = 0.10f;
        private const float HullDamagePerSecond = 0.5f;
        private const float StructureDamagePerSecond = 5f;
        private const float TowerIcePerSecond = 0.12f;

        [SerializeField] private float speed = 9f;

        public readonly NetworkVariable<Mode> State = new(Mode.Seek, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        // Station index as a byte, or -1 while it is not on a station. NetworkVariable has no nullable form.
        public readonly NetworkVariable<sbyte> LatchedStation = new(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>
        /// Deadline in Time.time, shared by Windup and Stunned.
        /// </summary>
        private float _stateUntil;
        /// <summary>
        /// Set when Windup ends, so the arc starts where the windup finished.
        /// </summary>
        private float _leapStarted;
        private Vector3 _leapFrom;
        private StationId _leapStation;

        // When set, the leap was aimed at a structure instead of a station socket.
        private BaseStructure _leapStructure;
        /// <summary>
        /// A non-null value means Latched runs the structure path instead of the vehicle path.
        /// </summary>
        private BaseStructure _latchedStructure;
        private Vector3 _latchOffset;

        public override EnemyKind Kind => EnemyKind.Shardling;
        protected override bool IsGrounded => State.Value == Mode.Seek || State.Value == Mode.Windup || State.Value == Mode.Stunned;

        protected override void OnSpawned()
        {
            // Seeded from NetworkObjectId, so any peer computing it from the same id gets the same
            // offset. The x and z parts fall in [-0.4, 0.4) and y falls in [0, 0.32).
            var random = new System.Random((int)NetworkObjectId);
            _latchOffset = new Vector3((float)random.NextDouble() - 0.5f, (float)random.NextDouble() * 0.4f, (float)random.NextDouble() - 0.5f) * 0.8f;
        }

        protected override void ServerTick(float dt)
        {
            var vehicle = VehicleController.Active;
            var position = transform.position;

            switch (State.Value)
            {
                case Mode.Seek:
                    var target = CurrentTarget(position);
                    Vector3 desired = Vector3.zero;
                    bool inLeapRange = false;

                    if (target is VehicleController vehicleTarget)
                    {
                        // Aims 0.4 s ahead of the vehicle; at a velocity of (10,0,0) the point is
                        // 4 units ahead of its pivot.
                        desired = Toward(position, vehicleTarget.transform.position + vehicleTarget.NetVelocity.Value * 0.4f);
                        // The leap range is measured to the vehicle's pivot, not to the led point.
                        inLeapRange = Flat(vehicleTarget.transform.position - position).magnitude < LeapTriggerDistance;
                    }
                    else if (target is BaseStructure structure)
                    {
                        desired = Toward(position, TargetMath.ClosestPoint(structure, position));
                        desired += Avoidance(position, desired, speed, structure);
                        inLeapRange = TargetMath.Distance(structure, position) < StructureLeapDistance;
                    }

                    float moveSpeed = speed * SpeedMultiplier;
                    desired += Separation(position, 1.2f) * 4f;
                    // Changes velocity by at most 30 units/s² times dt, which is 0.6 per tick at
                    // dt 0.02.
                    velocity = Vector3.MoveTowards(velocity, Vector3.ClampMagnitude(desired, moveSpeed), 30f * dt);
                    position += velocity * dt;
                    position = PushOutOfBase(position);
                    position.y = 0f;
                    transform.position = position;
                    // The threshold keeps LookRotation away from a near-zero direction.
                    if (velocity.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(Flat(velocity));

                    if (inLeapRange)
                    {
                        // A null value here marks a vehicle leap for the later modes.
                        _leapStructure = target as BaseStructure;
                        State.Value = Mode.Windup;
                        AttackSoundRpc(position);
                        _stateUntil = Time.time + WindupTime;
                    }
                    break;

                case Mode.Windup:
                    if (Time.time < _stateUntil) break;
                    _leapFrom = position;
                    _leapStarted = Time.time;

                    // Aim recomputed at leap time so a wheeling truck is still hittable.
                    if (_leapStructure == null)
                    {
                        // With no targetable vehicle at launch time, the leap is dropped and a 0.5
                        // s stun is applied instead.
                        if (vehicle == null || !vehicle.IsTargetable) { Stun(Vector3.zero, 0.5f); break; }
                        // The station is chosen when the leap starts, not when the windup starts.
                        _leapStation = vehicle.Stations.NearestStation(position);
                    }
                    State.Value = Mode.Leap;
                    break;

                case Mode.Leap:
                    // Normalised leap progress from 0 to 1 over LeapTime.
                    float t = Mathf.Clamp01((Time.time - _leapStarted) / LeapTime);
                    Vector3 landingSpot;
                    if (_leapStructure != null)
                    {
                        if (!_leapStructure.IsAlive) { Stun(Vector3.zero, 0.6f); break; }
                        // The landing spot is recomputed every tick, so the arc follows a moving
                        // target.
                        landingSpot = _leapStructure.LatchPoint(_latchOffset);
                    }
                    else
                    {
                        if (vehicle == null) { Stun(Vector3.zero, 0.6f); break; }
                        landingSpot = vehicle.Stations.Socket(_leapStation).position;
                    }

                    // The hop height sin(tπ)·1.5 is 0 at both ends and peaks at 1.5 when t is 0.5,
                    // about 0.175 s into the leap.
                    transform.position = Vector3.Lerp(_leapFrom, landingSpot, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 1.5f);
                    if (t >= 1f)
                    {
                        if (_leapStructure != null)
                        {
                            _latchedStructure = _leapStructure;
                            // -1 tells Animate and the vehicle path that it is not on a station.
                            LatchedStation.Value = -1;
                        }
                        else LatchedStation.Value = (sbyte)_leapStation;
                        State.Value = Mode.Latched;
                    }
                    break;

                case Mode.Latched:
                    if (_latchedStructure != null) { TickOnStructure(dt); break; }
                    TickOnVehicle(vehicle, dt);
                    break;

                case Mode.Stunned:
                    // Slows by 10 units/s², so the 9-unit push from ShakeOff dies out after 0.9 s,
                    // inside its 1 s stun.
                    velocity = Vector3.MoveTowards(velocity, Vector3.zero, 10f * dt);
                    position += velocity * dt;
                    position = PushOutOfBase(position);
                    position.y = 0f;
                    transform.position = position;
                    if (Time.time >= _stateUntil) State.Value = Mode.Seek;
                    break;
            }
        }

        private Vector3 Toward(Vector3 position, Vector3 point)
        {
            Vector3 offset = Flat(point - position);
            float distance = offset.magnitude;
            // Returns a flat vector of length speed × SpeedMultiplier, or zero within 0.01 of the
            // point.
            return (distance > 0.01f ? offset / distance : Vector3.zero) * speed * SpeedMultiplier;
        }

        private void TickOnVehicle(VehicleController vehicle, float dt)
        {
            // Losing the vehicle counts as being shaken off, and ShakeOff handles a null vehicle.
            if (vehicle == null || !vehicle.IsTargetable) { ShakeOff(vehicle); return; }

            // This cast is valid because LatchedStation holds a station only when it was set from
            // _leapStation.
            var station = (StationId)LatchedStation.Value;
            transform.position = vehicle.Stations.Socket(station).position + _latchOffset;
            vehicle.Stations.ServerAddIce(station, IcePerSecond * dt);
            vehicle.Systems.ServerDamage(HullDamagePerSecond * DamageMultiplier * dt);

            // Turning hard snaps the passenger off.
            if (Mathf.Abs(vehicle.NetYawRate.Value) > ShakeOffYawRate) ShakeOff(vehicle);
        }

        private void TickOnStructure(float dt)
        {
            if (!_latchedStructure.IsAlive)
            {
                _latchedStructure = null;
                Stun(Vector3.zero, 1.0f);
                return;
            }

            transform.position = _latchedStructure.LatchPoint(_latchOffset);
            _latchedStructure.ServerTakeHit(StructureDamagePerSecond * DamageMultiplier * dt, transform.position, quiet: true);
            if (_latchedStructure.TryGetComponent(out BaseTower tower)) tower.ServerAddIce(TowerIcePerSecond * dt);
        }

        private void ShakeOff(VehicleController vehicle)
        {
            // Pushes radially away from the vehicle. It falls back to forward when there is no
            // vehicle or the two positions coincide.
            Vector3 away = vehicle != null ? Flat(transform.position - vehicle.transform.position).normalized : Vector3.forward;
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;

            // Drops it 1.5 units clear at ground height before the stun push begins.
            transform.position = Flat(transform.position) + away * 1.5f;
            Stun(away * 9f, 1.0f);
            ShakenOffRpc(transform.position);
        }

        /// <summary>
        /// This is the common exit from Windup, Leap and Latched. It clears both structure fields
        /// and the station, so no stale latch survives into Seek.
        /// </summary>
        private void Stun(Vector3 push, float duration)
        {
            velocity = push;
            _leapStructure = null;
            _latchedStructure = null;
            // Skips the write when the value is already -1.
            if (LatchedStation.Value != -1) LatchedStation.Value = -1;
            transform.position = Flat(transform.position);
            State.Value = Mode.Stunned;
            _stateUntil = Time.time + duration;
            ForgetTarget();
        }

        /// <summary>
        /// Runs on every peer, effects only.
        /// </summary>
        [Rpc(SendTo.Everyone)]
        private void ShakenOffRpc(Vector3 at) => Fx.Burst(at + Vector3.up * 0.5f, Palette.Ice7, 4);

        protected override void OnDiedFx(Vector3 at) => Fx.Shatter(at);

        protected override void Animate()
        {
            if (view == null) return;

            var vehicle = VehicleController.Active;
            // A vehicle latch places the view at socket plus offset, the same position the server
            // sets.
            if (State.Value == Mode.Latched && LatchedStation.Value >= 0 && vehicle != null)
                view.position = vehicle.Stations.Socket((StationId)LatchedStation.Value).position + _latchOffset;
            else view.localPosition = Vector3.zero;      // Windup/Leap own the body transform themselves.

            // Open wings and 10 Hz jitter while telegraphing.
            float pulse = State.Value == Mode.Windup ? 1f + 0.30f * Mathf.Round(Mathf.Repeat(Time.time * 20f, 1f)) : 1f;
            // Repeat(Time.time·20, 1) rounded is 0 or 1, alternating every 0.05 s, so the scale
            // toggles between 1 and 1.3.
            view.localScale = Vector3.one * pulse;
            if (body != null)
            {
                // The flash colour wins, then the windup colour, then the form blend.
                Color color = IsFlashing ? Palette.Ice8
                            : State.Value == Mode.Windup ? Palette.Rime4
                            : FormColor(Palette.Olive2, Palette.Ice5);
                Fx.SetColor(body, color);
            }
        }
    }
}
