/*
 * Simulates a raycast-suspension vehicle on the peer that owns it and shares a compact state with
 * every other peer through owner-writable network variables. Update handles one-shot driver
 * actions each frame: engine start, gear up or down, and boost. FixedUpdate first adopts the
 * replicated velocity after an ownership change. It then gathers pedals from a human, a bot or a
 * debug direction, pushes each wheel off the ground and picks the surface by wheel vote, then
 * calls TickEngine, Drive and PublishState in that order. TrySelectGear, TryStartEngine and
 * AutoDrive's timed clutch-shift sequence all share the gear and engine state and the
 * _autoShifting flag. Two owner RPCs let other peers push or reposition the vehicle.
 */
using System;
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using GarteTo.Rendering;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// Custom lightweight vehicle controller. We avoid the built-in WheelCollider rig on purpose: raycast
    /// suspension gives direct, predictable tuning with no inspector fiddling and runs on anything. The
    /// driver owns the simulation; everyone else receives a tiny replicated state.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class VehicleController : NetworkBehaviour, IEnemyTarget
    {
        /// <summary>
        /// OnNetworkSpawn sets this and OnNetworkDespawn clears it only when it still points here,
        /// so the most recently spawned vehicle wins.
        /// </summary>
        public static VehicleController Active { get; private set; }

        /// <summary>
        /// Clearing on subsystem registration keeps a reference from a previous play session from
        /// surviving when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Active = null;

        /// <summary>
        /// Each entry is a suspension ray origin. FixedUpdate reads wp.position without a null
        /// check, so every slot must be assigned.
        /// </summary>
        [SerializeField] private Transform[] wheelPoints = new Transform[4];
        [SerializeField] private LayerMask groundMask = ~0;
        /// <summary>
        /// Rays reach restLength + 0.4, so a wheel hovering slightly above the ground still counts
        /// as grounded and votes for a surface, but only pushes once the hit is closer than
        /// restLength.
        /// </summary>
        [SerializeField] private float restLength = 0.9f;
        [SerializeField] private float springStrength = 60000;
        [SerializeField] private float springDamper = 6000;
        [SerializeField] private float engineForce = 16000f;
        [SerializeField] private float maxYawRate = 110f;
        [SerializeField] private Vector3 centerOfMass = new Vector3(0, 0.6f, 0);

        /// <summary>
        /// Only the owner writes these; every other peer just observes them, for example through
        /// ReplicatedSpeed or SignedSpeed.
        /// </summary>
        public readonly NetworkVariable<Vector3> NetVelocity = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> NetYawRate = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> NetBoosting = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<SurfaceType> NetSurface = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<bool> NetOnTrack = new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Drive uses the sign of this number as the push direction, so a negative gear drives
        /// backward.
        /// </summary>
        public readonly NetworkVariable<int> Gear = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> Steering = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> Throttle = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> Brake = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> Clutch = new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Starts true, so a freshly spawned vehicle needs no start sequence.
        /// </summary>
        public readonly NetworkVariable<bool> EngineRunning = new(true, writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> NetRpm = new(writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> WheelSlip = new(writePerm: NetworkVariableWritePermission.Owner);

        private Rigidbody _body;
        /// <summary>
        /// _boostUntil marks the end of the current burn; _boostReadyAt marks the earliest time the
        /// next boost may fire.
        /// </summary>
        private float _boostUntil, _boostReadyAt;
        /// <summary>
        /// Set by OnGainedOwnership and consumed by the first FixedUpdate in which the body is not
        /// kinematic.
        /// </summary>
        private bool _inheritVelocity;
        /// <summary>
        /// Counts fixed-step seconds of continuous lugging and stalls the engine once it reaches
        /// ManualTransmission.StallDelay.
        /// </summary>
        private float _lugSeconds;
        /// <summary>
        /// AutoDrive holds the clutch until _autoShiftUntil, then keeps it held until
        /// _autoReleaseUntil. TryStartEngine refuses to start before _restartReadyAt.
        /// </summary>
        private float _autoShiftUntil, _autoReleaseUntil, _restartReadyAt;
        private bool _autoShifting;
        private int _autoNextGear;

        public VehicleStations Stations { get; private set; }
        public VehicleSystems Systems { get; private set; }
        public VehicleHarpoon Harpoon { get; private set; }
        public VehicleWeapons Weapons { get; private set; }
        public VehicleRepair Repair { get; private set; }
        public Rigidbody Body => _body;
        /// <summary>
        /// Horizontal speed only: a velocity of (3, -2, 4) reads 5.
        /// </summary>
        public float ReplicatedSpeed { get { Vector3 v = NetVelocity.Value; return new Vector2(v.x, v.z).magnitude; } }
        /// <summary>
        /// Reads 1 just after a boost fires, because _boostReadyAt − now equals BoostDuration + 1.
        /// It falls linearly to 0 once a new boost is allowed.
        /// </summary>
        public float BoostCooldown01 => Mathf.Clamp01((_boostReadyAt - Time.time) / (HeatModel.BoostDuration + 1f));
        public bool IsBoosting => Time.time < _boostUntil;
        /// <summary>When set, the vehicle drives itself in this screen direction instead of reading the driver.</summary>
        public Vector2? DebugDriveInput { get; set; }

        public bool IsParkedForNight => GameCycle.Instance != null && GameCycle.Instance.BaseDefense;
        public bool IsHeldAtBase => GameCycle.Instance != null && GameCycle.Instance.VehicleParked;

        public static readonly Vector2 HullHalfSize = new Vector2(1.6f, 3.8f);

        /// <summary>
        /// Systems must be present, since it is dereferenced without a check.
        /// </summary>
        public bool IsTargetable => IsSpawned && !Systems.IsGameOver && !IsParkedForNight;
        public Transform TargetTransform => transform;
        public Vector2 HalfSize => HullHalfSize;
        public float TargetHeight => 3.2f;
        public void ServerTakeHit(float damage, Vector3 at) => Systems.ServerDamage(damage);
        /// <summary>
        /// Holds one counter per surface, indexed by the byte value of SurfaceType. It is cleared
        /// at the start of every FixedUpdate.
        /// </summary>
        private readonly int[] _surfaceVotes = new int[5];

        void Awake()
        {
            _body = GetComponent<Rigidbody>();
            // Setting centerOfMass overrides the value the Rigidbody would compute from its
            // colliders.
            _body.centerOfMass = centerOfMass;
            Stations = GetComponent<VehicleStations>();
            Systems = GetComponent<VehicleSystems>();
            Harpoon = GetComponent<VehicleHarpoon>();
            Weapons = GetComponent<VehicleWeapons>();
            Repair = GetComponent<VehicleRepair>();
        }

        public override void OnNetworkSpawn() => Active = this;
        public override void OnNetworkDespawn() { if (Active == this) Active = null; }

        public override void OnGainedOwnership()
        {
            // Driver handoff: adopt the replicated momentum instead of fighting the old owner's ghosted state.
            _inheritVelocity = true;
            // Clears the previous driver's lug timer, pending auto shift and HUD pedals so none of
            // them carries over into this peer's first steps.
            _lugSeconds = 0;
            _autoShifting = false;
            UiThrottle = UiBrake = UiClutch = 0;
        }

        /// <summary>
        /// This depends on who sits in the Driver station on this peer, not on network ownership.
        /// Update and CanOperate therefore need both this check and IsOwner.
        /// </summary>
        bool IsLocalDriver => IsSpawned
                              && CrewPlayer.Local != null
                              && Stations.OccupantOf(StationId.Driver) == CrewPlayer.Local.CrewId;

        /// <summary>The on-screen pedals, as the HUD holds them.</summary>
        public float UiClutch { get; set; }
        public float UiThrottle { get; set; }
        public float UiBrake { get; set; }

        /// <summary>Signed speed along the hull (m/s, + = forward) — used by gauges and the shift gates.</summary>
        public float SignedSpeed => Vector3.Dot(NetVelocity.Value, transform.forward);

        /// <summary>Engine speed as a 0..1 dial reading, like the real gauge: idle climbs, then falls at
        /// every shift point, then climbs again. Replicated, so all peers agree.</summary>
        public float EngineRpm01 => NetRpm.Value;

        /// <summary>
        /// With the engine running, a dial reading of 0.5 gives IdleRpm + 0.5 × RpmRange. With the
        /// engine stopped it gives 0 whatever NetRpm holds.
        /// </summary>
        public float EngineRpm => EngineRunning.Value ? ManualTransmission.IdleRpm + EngineRpm01 * ManualTransmission.RpmRange : 0f;
        public string GearError { get; private set; } = "";

        /// <summary>What the driver's clutch pedal actually reads this frame. Anyone who is not the local
        /// driver reports 0 here.</summary>
        public float LocalClutch => IsLocalDriver && CrewPlayer.Local.Input != null
                                    && !CrewPlayer.Local.Input.GameplayBlocked
            ? Mathf.Max(UiClutch, CrewPlayer.Local.Input.Clutch.ReadValue<float>())
            : 0f;

        private void Update()
        {
            // Non-owners skip driver input entirely, so the HUD pedals only matter on the owning
            // peer.
            if (!IsSpawned || !IsOwner) return;

            var local = CrewPlayer.Local;
            if (!IsLocalDriver || local == null || local.Input == null)
            { UiThrottle = UiBrake = UiClutch = 0; return; }
            if (local.Input.GameplayBlocked || Stations.IsFrozen(StationId.Driver)
                || Systems.IsGameOver || IsHeldAtBase)
            { UiThrottle = UiBrake = UiClutch = 0; return; }

            if (!EngineRunning.Value && local.Input.Work.WasPressedThisFrame())
                TryStartEngine();
            // At TopGear this requests the current gear again, which TrySelectGear accepts as a
            // no-op success.
            if (local.Input.GearUp.WasPressedThisFrame()) TrySelectGear(Mathf.Min(ManualTransmission.TopGear, Gear.Value + 1));
            if (local.Input.GearDown.WasPressedThisFrame()) TrySelectGear(Mathf.Max(ManualTransmission.Reverse, Gear.Value - 1));

            // A boost needs a running engine, an expired cooldown and at least BoostCost heat,
            // checked against the replicated value.
            if (EngineRunning.Value && local.Input.Action2.WasPressedThisFrame() && Time.time >= _boostReadyAt
                && Systems.Heat.Value >= HeatModel.BoostCost)
            {
                _boostUntil = Time.time + HeatModel.BoostDuration;
                _boostReadyAt = Time.time + HeatModel.BoostDuration + 1f; // the cooldown the hint promises, counted from the end of the burn
                // Heat is spent through an RPC on Systems, so the local Heat value only drops once
                // that call takes effect.
                Systems.ConsumeHeatRpc(HeatModel.BoostCost);
                Fx.Burst(transform.position - transform.forward * 3 + Vector3.up * 1.5f, Palette.Fire5, 8);
            }
        }

        private bool CanOperate => IsSpawned && IsOwner && IsLocalDriver && !IsHeldAtBase
                                   && !Systems.IsGameOver && !Stations.IsFrozen(StationId.Driver)
                                   && CrewPlayer.Local.Input != null && !CrewPlayer.Local.Input.GameplayBlocked;

        public bool TrySelectGear(int gear)
        {
            if (!CanOperate) return false;
            // Selecting the gear already engaged succeeds without checking shift rules and leaves
            // GearError unchanged.
            if (gear == Gear.Value) return true;
            if (!ManualTransmission.CanShift(gear, SignedSpeed, LocalClutch))
            {
                // The clutch hint is shown when the pedal is below the disengage threshold;
                // otherwise the other hint is shown, because CanShift refused even with the clutch
                // pressed.
                GearError = LocalClutch < ManualTransmission.ClutchDisengaged ? "ВЫЖМИТЕ C — СЦЕПЛЕНИЕ" : "ПРИТОРМОЗИТЕ ПЕРЕД СМЕНОЙ НАПРАВЛЕНИЯ";
                GameAudio.Play(Sfx.GearGrind, transform.position);
                return false;
            }
            GearError = "";
            Gear.Value = gear;
            // Cancels any pending AutoDrive shift so it cannot overwrite the gear the driver just
            // chose.
            _autoShifting = false;
            return true;
        }

        public bool TryStartEngine()
        {
            // _restartReadyAt enforces a 1.5 s gap between successful starts.
            if (!CanOperate || EngineRunning.Value || Time.time < _restartReadyAt) return false;
            if (!ManualTransmission.CanStart(Gear.Value, LocalClutch))
            {
                GearError = "ДЛЯ ЗАПУСКА: N ИЛИ C — СЦЕПЛЕНИЕ";
                return false;
            }
            EngineRunning.Value = true;
            _lugSeconds = 0;
            _restartReadyAt = Time.time + 1.5f;
            GearError = "";
            return true;
        }

        // -------- simulation: runs only on whoever currently owns this object ----------------------------

        void FixedUpdate()
        {
            if (!IsSpawned || !IsOwner) return;

            if (_inheritVelocity && !_body.isKinematic)
            {
                // If the body is kinematic, the flag stays set and the velocity is adopted on a
                // later step.
                _body.linearVelocity = NetVelocity.Value;
                _inheritVelocity = false;
            }

            if (Systems.IsGameOver)
            {
                // Wind down slowly rather than stop dead.
                _body.linearVelocity *= 0.92f;
                _body.angularVelocity *= 0.9f;
                // Keeps the last replicated surface and reports onTrack as false while winding
                // down.
                PublishState(NetSurface.Value, false);
                return;
            }

            ReadDriverInput(out float steer, out float throttle, out float brake, out float clutch, out bool handbrake);

            // Steering slews at 2.2 per second toward a held input and 1.5 per second back to
            // centre. With a 0.02 s step, going from 0 to full lock takes about 0.45 s.
            Steering.Value = Mathf.MoveTowards(Steering.Value, steer, Time.fixedDeltaTime * (Mathf.Abs(steer) > 0.01f ? 2.2f : 1.5f));
            // TickEngine reads these replicated pedal values, while Drive receives the raw
            // throttle and brake together with the slewed steering.
            Throttle.Value = throttle;
            Brake.Value = brake;
            Clutch.Value = clutch;

            int grounded = 0;
            Vector3 groundNormal = Vector3.zero;
            // Snow is the fallback when no wheel hits anything.
            SurfaceType surface = SurfaceType.Snow;
            Array.Clear(_surfaceVotes, 0, _surfaceVotes.Length);

            foreach (Transform wp in wheelPoints)
            {
                Vector3 origin = wp.position;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, restLength + 0.4f, groundMask, QueryTriggerInteraction.Ignore))
                {
                    float compression = restLength - hit.distance;
                    if (compression > 0)
                    {
                        float pointVel = Vector3.Dot(_body.GetPointVelocity(origin), Vector3.up);
                        // With restLength 0.9 and a hit at 0.7, compression is 0.2, giving 12000
                        // N; a point sinking at 0.5 m/s adds 3000 N of damping. Mathf.Max(0, …)
                        // stops the spring from ever pulling the wheel down.
                        float force = compression * springStrength - pointVel * springDamper;
                        _body.AddForceAtPosition(Vector3.up * Mathf.Max(0, force), origin);
                    }
                    grounded++;
                    groundNormal += hit.normal;
                    // The byte value SurfaceTag.Of returns must be smaller than
                    // _surfaceVotes.Length.
                    _surfaceVotes[(byte)SurfaceTag.Of(hit.collider)]++;
                }
            }

            // The strict > means a tie goes to the lower enum value, and no votes at all leaves
            // Snow.
            int bestVotes = 0;
            for (int i = 0; i < _surfaceVotes.Length; i++)
                if (_surfaceVotes[i] > bestVotes) { bestVotes = _surfaceVotes[i]; surface = (SurfaceType)i; }

            // The track the plow just opened beneath us overrides the ground it's laid on.
            bool onTrack = false;
            var tracks = SnowTracks.Instance;
            if (tracks != null && (surface == SurfaceType.Snow || surface == SurfaceType.Deep))
            {
                // Counts as on track only when TrackedAhead reports at least 2.
                onTrack = tracks.TrackedAhead(transform) >= 2;
                // A plowed track upgrades the surface one step: Deep becomes Snow and Snow becomes
                // Packed.
                if (onTrack) surface = surface == SurfaceType.Deep ? SurfaceType.Snow : SurfaceType.Packed;
            }

            // TickEngine runs even when airborne so RPM and the stall timer keep updating. Drive
            // needs at least one grounded wheel and uses the averaged, normalized hit normal.
            TickEngine(surface, grounded > 0);
            if (grounded > 0) Drive(Steering.Value, throttle, brake, handbrake, surface, groundNormal.normalized);
            PublishState(surface, onTrack);
        }

        /// <summary>
        /// Input sources are checked in priority order: parked at base, then the debug drive, then
        /// an empty or frozen seat (half brake), then a bot driver, then the local human's own
        /// input. Remote humans produce all zeros.
        /// </summary>
        private void ReadDriverInput(out float steer, out float throttle, out float brake, out float clutch, out bool handbrake)
        {
            steer = throttle = brake = clutch = 0;
            handbrake = false;

            // Parked at base overrides everything — even the debug drive.
            if (IsHeldAtBase) { handbrake = true; brake = 1f; return; }

            // A debug direction takes precedence over whoever is seated.
            if (DebugDriveInput is { } debugMove) { AutoDrive(debugMove, false, out steer, out throttle, out brake, out clutch); return; }

            if (Stations.IsFrozen(StationId.Driver) || !Stations.TryGetOccupant(StationId.Driver, out CrewPlayer driver))
            { brake = 0.5f; return; }

            if (driver.IsBot)
            {
                // Not the owner's seat: a normal round rolls bots into whatever a human abandoned, so the
                // Driver can be the AI while this peer owns the chassis.
                handbrake = driver.IsHeld(CrewPlayer.Buttons.Action1);
                // The bot's Move becomes the drive direction, and holding Secondary requests
                // reverse.
                AutoDrive(driver.Move.Value, driver.IsHeld(CrewPlayer.Buttons.Secondary), out steer, out throttle, out brake, out clutch);
                return;
            }

            // Only the driver's own peer could ever hold a debug move; everyone else ignores the field.
            if (driver != CrewPlayer.Local || driver.Input == null) return;
            // A driver-side debug move replaces the live controls.
            if (driver.DebugMove is { } driverMove) { AutoDrive(driverMove, false, out steer, out throttle, out brake, out clutch); return; }
            if (driver.Input.GameplayBlocked) { UiClutch = UiThrottle = UiBrake = 0; return; }
            steer = driver.Input.Steer.ReadValue<float>();
            // The stronger of the bound control and the HUD pedal wins, so either can drive the
            // vehicle.
            throttle = Mathf.Max(driver.Input.Throttle.ReadValue<float>(), UiThrottle);
            brake = Mathf.Max(driver.Input.Brake.ReadValue<float>(), UiBrake);
            clutch = LocalClutch;
            handbrake = driver.Input.Action1.IsPressed();
        }

        /// <summary>Faces a world direction and exposes clutch/throttle/gear choices through those same pedals.</summary>
        private void AutoDrive(Vector2 direction, bool reverse, out float steer, out float throttle, out float brake,
            out float clutch)
        {
            steer = throttle = brake = clutch = 0;
            // A move shorter than 0.2 brakes at 0.6, but the gear logic below still runs.
            if (direction.sqrMagnitude <= 0.04f && !reverse) brake = 0.6f;
            else
            {
                Vector3 worldDirection = IsoMath.ScreenToWorldDir(direction);
                float heading = Vector3.SignedAngle(transform.forward, worldDirection, Vector3.up);
                // A heading of 19° gives steer 0.5; 38° or more gives full lock.
                steer = Mathf.Clamp(heading / 38f, -1f, 1f);
                // Throttle eases off when the target is off-axis: 0° gives 1, 60° gives 0.725 and
                // 90° or more gives 0.45.
                throttle = reverse ? 0.7f
                    : Mathf.Lerp(0.45f, 1f, Mathf.Clamp01(Mathf.Cos(heading * Mathf.Deg2Rad)));
            }

            int want = reverse ? ManualTransmission.Reverse : ManualTransmission.AutomaticGear(ReplicatedSpeed);
            if (!ManualTransmission.CanSelect(want, SignedSpeed))
            {
                // When the wanted gear is not allowed at this speed, the car stops with full brake
                // and clutch.
                throttle = 0; brake = 1f; clutch = 1f; return;
            }
            // A stalled engine also starts a shift, even to the same gear. The sequence presses
            // the clutch for 0.18 s, commits the gear and restarts the engine without going
            // through TryStartEngine, then holds the clutch another 0.12 s.
            if (!_autoShifting && (want != Gear.Value || !EngineRunning.Value))
            {
                _autoShifting = true;
                _autoNextGear = want;
                _autoShiftUntil = Time.time + 0.18f;
            }
            if (_autoShifting)
            {
                clutch = 1f;
                throttle = 0;
                if (Time.time >= _autoShiftUntil)
                {
                    Gear.Value = _autoNextGear;
                    EngineRunning.Value = true;
                    _lugSeconds = 0;
                    _autoShifting = false;
                    _autoReleaseUntil = Time.time + 0.12f;
                }
            }
            else if (Time.time < _autoReleaseUntil) clutch = 1f;
        }

        private void TickEngine(SurfaceType surface, bool grounded)
        {
            // Lugging is only counted on the ground, away from base, with the engine running.
            bool lugging = grounded && !IsHeldAtBase && EngineRunning.Value && ManualTransmission.IsLugging(
                Gear.Value, SignedSpeed, surface, Clutch.Value);
            _lugSeconds = lugging ? _lugSeconds + Time.fixedDeltaTime : 0f;
            // A stall also ends any active boost.
            if (_lugSeconds >= ManualTransmission.StallDelay) { EngineRunning.Value = false; _boostUntil = 0f; _lugSeconds = 0f; }
            float rpmTarget = ManualTransmission.RpmTarget(
                Gear.Value, SignedSpeed, Throttle.Value, Clutch.Value, EngineRunning.Value);
            // RPM moves toward its target at 1.8 dial units per second, so a full 0→1 sweep takes
            // about 0.56 s. It is rounded to hundredths.
            NetRpm.Value = Mathf.Round(Mathf.MoveTowards(NetRpm.Value, rpmTarget,
                Time.fixedDeltaTime * 1.8f) * 100) / 100f;
            Vector3 local = transform.InverseTransformDirection(_body.linearVelocity);
            bool wheelsDriven = EngineRunning.Value && grounded && Gear.Value != ManualTransmission.Neutral
                               && Clutch.Value < ManualTransmission.ClutchDisengaged;
            // Wheelspin fades with forward speed: full at standstill, half at 2.5 m/s and none at
            // 5 m/s or more.
            float wheelSpin = wheelsDriven ? Throttle.Value * (1f - Clutch.Value) * Mathf.Clamp01(1f - Mathf.Abs(local.z) / 5f) : 0f;
            // Lateral 2 m/s contributes 0.5. A wheelspin of 0.4 adds 0.4 on ice or 0.28 elsewhere,
            // and the total is clamped to 0..1.
            WheelSlip.Value = grounded
                ? Mathf.Round(Mathf.Clamp01(Mathf.Abs(local.x) / 4f
                                            + wheelSpin * (surface == SurfaceType.Ice ? 1f : 0.7f)) * 100f) / 100f
                : 0f;
        }

        private void Drive(float steer, float throttle, float brake, bool handbrake, SurfaceType surface, Vector3 groundNormal)
        {
            SurfaceModel s = SurfaceModel.Get(surface);
            // The basis lies on the ground plane, so engine and grip forces follow slopes instead
            // of pushing into them.
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, groundNormal).normalized;
            Vector3 right = Vector3.Cross(groundNormal, fwd);

            Vector3 vel = _body.linearVelocity;
            float forwardSpeed = Vector3.Dot(vel, fwd);
            float lateralSpeed = Vector3.Dot(vel, right);

            float heat = Systems.Heat.Value;
            bool boosting = IsBoosting;
            float enginePower = HeatModel.EnginePower(heat);
            float upgrade = UpgradeCatalog.SpeedMultiplier(GameCycle.LevelOf(UpgradeId.Engine));
            float buffs = Systems.SpeedBuffMultiplier
                          * DayPlan.SpeedMultiplier(GameCycle.Instance != null ? GameCycle.Instance.Weather.Value : WeatherKind.Clear);
            // Every factor multiplies together; the Hot heat zone adds 20%.
            float speedCap = HeatModel.BaseMaxSpeed * upgrade * buffs
                             * s.SpeedMultiplier * Systems.CargoSpeedMultiplier * (boosting ? HeatModel.BoostSpeedMultiplier : 1f)
                             * (HeatModel.Zone(heat) == HeatZone.Hot ? 1.2f : 1f);

            // At 10 m/s with steer 0.5, tan 16° ≈ 0.287 gives about 0.667 rad/s, or 38°/s, clamped
            // to ±maxYawRate. Reverse speed flips the turn direction.
            float yawTarget = Mathf.Clamp(forwardSpeed / 4.3f * Mathf.Tan(steer * 32f * Mathf.Deg2Rad) * Mathf.Rad2Deg, -maxYawRate, maxYawRate);
            int gear = Gear.Value;
            float gearSpeedCap = speedCap * ManualTransmission.SpeedRatio(gear);
            float direction = Mathf.Sign(gear);
            float force = engineForce * enginePower * upgrade
                          * buffs * ManualTransmission.TorqueRatio(gear)
                          * (boosting ? HeatModel.BoostSpeedMultiplier : 1f);
            // The engine pushes only when the clutch is engaged, throttle is applied, brake is
            // below 0.1 and the speed in the gear's direction is under the gear's cap.
            if (EngineRunning.Value && ManualTransmission.CanPull(gear, forwardSpeed, surface)
                && Clutch.Value < ManualTransmission.ClutchDisengaged && throttle > 0 && brake < 0.1f
                && forwardSpeed * direction < gearSpeedCap)
                _body.AddForce(fwd * (direction * throttle * force * (1f - Clutch.Value)));

            if (brake > 0)
            {
                // Braking must bite even on ice.
                float braking = Mathf.Sign(forwardSpeed) * Mathf.Min(9f, Mathf.Abs(forwardSpeed) / Time.fixedDeltaTime) * brake;
                // Deceleration is capped at 9 m/s² and at what would stop the car within one step.
                // At 0.1 m/s with a 0.02 s step that cap is 5 m/s², so braking cannot reverse the
                // motion.
                _body.AddForce(-fwd * braking, ForceMode.Acceleration);
            }

            // Drag grows linearly with forward speed and comes from the surface model.
            _body.AddForce(-fwd * (forwardSpeed * s.Drag), ForceMode.Acceleration);
            if (handbrake)
                _body.AddForce(-fwd * (forwardSpeed * 0.8f), ForceMode.Acceleration);

            // Lateral grip is what turns traction differences into the "steering vs sliding" feel.
            float grip = handbrake ? s.Grip * 0.25f : s.Grip;
            // As a velocity change, this removes lateralSpeed × grip of the slide each step. A
            // grip of 0.8 removes 80%; with the handbrake it is quartered to 20%.
            _body.AddForce(-right * (lateralSpeed * grip), ForceMode.VelocityChange);

            float steerControl = s.SteerControl * (handbrake ? 0.6f : 1f);
            // Blends the current yaw rate toward the target by steerControl. Assigning the whole
            // vector also zeroes pitch and roll rates every step.
            float yawRate = Mathf.Lerp(_body.angularVelocity.y, yawTarget * Mathf.Deg2Rad, steerControl);
            _body.angularVelocity = new Vector3(0, yawRate, 0);
        }

        private void PublishState(SurfaceType surface, bool onTrack)
        {
            // Quantize before comparing and writing: floating noise would otherwise force a network
            // variable write — and an everyone-receives-a-delta broadcast — on every single frame.
            // 5 cm/s of velocity and half a degree per second are below anything a player can see.
            Vector3 v = _body.linearVelocity;
            // Rounds each component to 0.05 m/s, so 3.4567 becomes 3.45.
            v = new Vector3(Mathf.Round(v.x * 20f) / 20f, Mathf.Round(v.y * 20f) / 20f, Mathf.Round(v.z * 20f) / 20f);
            if ((NetVelocity.Value - v).sqrMagnitude > 0.0001f) NetVelocity.Value = v;
            // Rounded to whole degrees per second.
            float yaw = Mathf.Round(_body.angularVelocity.y * Mathf.Rad2Deg);
            if (!Mathf.Approximately(NetYawRate.Value, yaw)) NetYawRate.Value = yaw;
            bool boosting = IsBoosting;
            if (NetBoosting.Value != boosting) NetBoosting.Value = boosting;
            if (NetSurface.Value != surface) NetSurface.Value = surface;
            if (NetOnTrack.Value != onTrack) NetOnTrack.Value = onTrack;
        }

        /// <summary>Owner-authoritative push; runs on the owner's peer.</summary>
        [Rpc(SendTo.Owner)]
        public void KnockRpc(Vector3 velocityChange)
        {
            // A kinematic body ignores the push; only the horizontal part of the change is
            // applied.
            if (_body == null || _body.isKinematic) return;
            _body.AddForce(new Vector3(velocityChange.x, 0, velocityChange.z), ForceMode.VelocityChange);
            Fx.ShakeNear(transform.position, 3f, 0.25f);
        }

        /// <summary>Moves the vehicle and resets its drive state — executes on the owner's peer.</summary>
        [Rpc(SendTo.Owner)]
        public void TeleportRpc(Vector3 position, Quaternion rotation)
        {
            // Zeroing velocities first keeps the old momentum from carrying the vehicle after it
            // lands in the new pose.
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            _body.position = position;
            _body.rotation = rotation;
            // The vehicle always comes back in Neutral with the engine running.
            Gear.Value = ManualTransmission.Neutral;
            EngineRunning.Value = true;
            Clutch.Value = NetRpm.Value = WheelSlip.Value = _lugSeconds = 0f;
            _autoReleaseUntil = _boostReadyAt = _boostUntil = 0f;
            _autoShifting = false;
            GearError = "";
            Steering.Value = Throttle.Value = Brake.Value = 0;
            UiBrake = UiThrottle = UiClutch = 0;
            // Setting the transform directly lets reads in the same frame see the new pose.
            // NetworkTransform.Teleport moves it without interpolating from the old position.
            transform.SetPositionAndRotation(position, rotation);
            if (TryGetComponent<NetworkTransform>(out var nt))
                nt.Teleport(position, rotation, transform.localScale);
        }
    }
}
