/*
 * Runs the vehicle's crane and hook across the network. Each frame, Update slews the local human
 * Collector's crane and sends fire, release and magnet requests to the server. On the server it
 * also lets a bot in the seat act directly, then advances the hook state machine; every peer then
 * draws the crane and cable. Only the server writes State, HookPosition and MagnetReadyAt, and
 * other peers draw the crane yaw from the occupant's replicated AimYaw. Crates grabbed where the
 * hook lands go into _attached and crates caught by a magnet pulse go into _magnetized. Both are
 * pulled toward the tip until they are within collectDistance, where their loot moves into the
 * hold; they stay marked Hooked until they are taken in, released, or left behind by a full hold.
 */
using GarteTo.Audio;
using GarteTo.Core;
using GarteTo.Net;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace GarteTo.Gameplay
{
    /// <summary>
    /// The Collector's crane: an arm on the vehicle that the Collector slews toward where they are aiming
    /// and fires a hook from. The hook flies out along the crane's heading, grabs free loot crates where it
    /// lands, and the Collector reels them in by holding the button. If the first hooked crate ends up
    /// further from the tip than the line allows, the line snaps and the load is let go.
    ///
    /// With the Magnet upgrade, a pulse hooks free crates around the hull and pulls them to the tip.
    ///
    /// Everything here is transform authority on the server; the local Collector's crane yaw is mirrored
    /// locally for zero-latency slew.
    /// </summary>
    public sealed partial class VehicleHarpoon : NetworkBehaviour
    {
        /// <summary>
        /// Transitions: Idle to Flying on fire; Flying to Attached if a crate is grabbed on
        /// landing, else to Retracting; Attached to Retracting on release, snap or when no crates
        /// remain; Retracting to Idle once the hook is back at the tip.
        /// </summary>
        public enum HookState : byte { Idle, Flying, Attached, Retracting }

        [SerializeField] private Transform cranePivot;
        [SerializeField] private Transform craneTip;
        [SerializeField] private Transform hookVisual;
        [SerializeField] private LineRenderer cable;
        /// <summary>
        /// craneTraverse is degrees per second of slew. hookSpeed and retractSpeed are units per
        /// second. snapDistance is compared with the flat distance from the tip to the first
        /// attached crate and also scales Tension01.
        /// </summary>
        [SerializeField] private float craneTraverse = 180f, hookSpeed = 30f, retractSpeed = 40f, reelSpeed = 5f, snapDistance = 22f;
        /// <summary>
        /// Flat distance from the tip at or under which a hooked or magnetized crate is taken into
        /// the hold.
        /// </summary>
        [SerializeField] private float collectDistance = 2.2f;
        [SerializeField] private float magnetPullSpeed = 16f;

        public readonly NetworkVariable<HookState> State = new NetworkVariable<HookState>(HookState.Idle, readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<Vector3> HookPosition = new NetworkVariable<Vector3>(readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server time in seconds at which the magnet may fire again; 0 makes it ready at once.
        /// </summary>
        public readonly NetworkVariable<double> MagnetReadyAt = new NetworkVariable<double>(0d, readPerm: NetworkVariableReadPermission.Everyone, writePerm: NetworkVariableWritePermission.Server);

        private VehicleController _vehicle;
        /// <summary>
        /// Crates on the hook; index 0 decides snapping and where the hook is drawn.
        /// </summary>
        private readonly System.Collections.Generic.List<LootCrate> _attached = new System.Collections.Generic.List<LootCrate>();
        /// <summary>
        /// Reused as the output list for LootCrate.ServerFindFree.
        /// </summary>
        private readonly System.Collections.Generic.List<LootCrate> _found = new System.Collections.Generic.List<LootCrate>();
        /// <summary>
        /// Crates pulled by the magnet, handled every server frame whatever the hook state.
        /// </summary>
        private readonly System.Collections.Generic.List<LootCrate> _magnetized = new System.Collections.Generic.List<LootCrate>();
        // Throttle for the full-hold news.
        private float _cargoFullNewsAt;
        // The bot Collector's slew yaw.
        private float _botCraneYaw;

        // Where the flying hook is headed (world space).
        private Vector3 _target;

        // The Collector drives crane traverse and the hook buttons; locally mirrored for zero-latency slew.
        private float _localCraneYaw;
        /// <summary>
        /// Yaw the pivot is actually drawn at, in degrees relative to the vehicle.
        /// </summary>
        private float _shownCraneYaw;
        /// <summary>
        /// Last state seen by UpdateVisuals, so the fire sound plays once per change.
        /// </summary>
        private HookState _shownState;
        /// <summary>
        /// Seat of the local player last frame, used to spot a change of seat.
        /// </summary>
        private StationId _lastLocalStation = StationId.None;

        /// <summary>
        /// Uses 3D distance to HookPosition, which sits 1.1 above the first crate. For example, 11
        /// units with snapDistance 22 gives 0.5, and anything at or past 22 clamps to 1.
        /// </summary>
        public float Tension01 =>
            State.Value == HookState.Attached ? Mathf.Clamp01(Vector3.Distance(craneTip.position, HookPosition.Value) / snapDistance) : 0f;

        public Vector3 CraneTipPosition => craneTip.position;

        // --- Upgrades ---
        private static int CraneLevel => GameCycle.LevelOf(UpgradeId.Crane);

        /// <summary>
        /// Upgrade values are looked up afresh on every read, so a level change applies at once.
        /// </summary>
        public float Range => UpgradeCatalog.CraneRange(CraneLevel);
        public float GrabRadius => UpgradeCatalog.CraneGrabRadius(CraneLevel);
        public int GrabCount => UpgradeCatalog.CraneGrabCount(CraneLevel);
        /// <summary>
        /// Base reelSpeed 5 times the level's multiplier, e.g. 1.5 gives 7.5 units per second
        /// before each crate's own multiplier.
        /// </summary>
        private float ReelSpeed => reelSpeed * UpgradeCatalog.CraneReelMultiplier(CraneLevel);

        public int AttachedCount => _attached.Count;

        private static int MagnetLevel => GameCycle.LevelOf(UpgradeId.Magnet);
        public bool MagnetUnlocked => MagnetLevel > 0;
        public float MagnetRadius => UpgradeCatalog.MagnetRadius(MagnetLevel);
        /// <summary>
        /// Falls back to 0 when there is no NetworkManager.
        /// </summary>
        private double ServerNow => NetworkManager != null ? NetworkManager.ServerTime.Time : 0d;
        /// <summary>
        /// For example, ready at 105.0 with server time 102.5 leaves 2.5 seconds; an unspawned
        /// object reports 0.
        /// </summary>
        public float MagnetCooldownRemaining =>
            IsSpawned ? Mathf.Max(0f, (float)(MagnetReadyAt.Value - ServerNow)) : 0f;
        public bool MagnetReady => MagnetUnlocked && MagnetCooldownRemaining <= 0f;
        public int MagnetizedCount => _magnetized.Count;

        private void Awake()
        {
            _vehicle = GetComponent<VehicleController>();
        }

        private void Update()
        {
            if (!IsSpawned) return;

            StationId station = _vehicle.Stations.LocalStation;
            // On taking the Collector seat, the local yaw starts from the yaw already shown, so
            // the crane does not jump.
            if (station != _lastLocalStation)
            {
                if (station == StationId.Collector) _localCraneYaw = _shownCraneYaw;
                _lastLocalStation = station;
            }

            CrewPlayer me = CrewPlayer.Local;
            // The same conditions are checked again on the server in ServerFire and ServerMagnet,
            // since a request can arrive after they change.
            bool locked = _vehicle.Systems.IsGameOver || _vehicle.IsParkedForNight
                          || (_vehicle.Repair != null && _vehicle.Repair.Repairing.Value);
            if (station == StationId.Collector && me != null && me.Input != null && !locked)
            {
                UpdateLocalCollector(me);
            }

            // The host's own Collector input goes through both branches: it sends RPCs to itself
            // and also simulates.
            if (IsServer)
            {
                // A bot sitting in the Collector seat works the crane on the server.
                if (!locked && _vehicle.Stations.TryGetOccupant(StationId.Collector, out CrewPlayer bot) && bot.IsBot)
                {
                    UpdateBotCollector(bot);
                }
                ServerSimulate(Time.deltaTime);
            }
            // Runs on every peer, server included, after any simulation this frame.
            UpdateVisuals();
        }

        private void UpdateLocalCollector(CrewPlayer player)
        {
            // Returning before the slew holds the crane still while gameplay input is blocked.
            if (player.Input.GameplayBlocked) return;

            // Crane always tracks the aim even while moving (you reel what you're looking at).
            float desiredYaw = LocalYawTo(player.AimPoint.Value);
            // The step is capped per frame: at 180 degrees per second and 60 frames that is 3
            // degrees.
            _localCraneYaw = Mathf.MoveTowardsAngle(_localCraneYaw, desiredYaw, craneTraverse * Time.deltaTime);
            // Publishing the yaw is what lets other peers draw this crane in UpdateUI's place via
            // AimYaw in UpdateVisuals.
            player.SetAimYaw(_localCraneYaw);

            // A frozen station still slews with the aim but takes no button presses.
            if (_vehicle.Stations.IsFrozen(StationId.Collector)) return;

            // Sent only while the locally read state is Idle; the server rechecks Idle before
            // firing.
            if (player.Input.PrimaryDown && State.Value == HookState.Idle)
            {
                FireRpc(player.AimPoint.Value);
            }
            // The server ignores this unless the hook is Attached.
            if (player.Input.Action2.WasPressedThisFrame())
            {
                ReleaseRpc();
            }
            if (player.Input.SecondaryDown && MagnetReady)
            {
                MagnetRpc();
            }
        }

        // The bot Collector's press: the crane slews toward the bot's aim point the same way the human's
        // does, and the hook fires once the crane is on the target.
        private void UpdateBotCollector(CrewPlayer bot)
        {
            float desiredYaw = LocalYawTo(bot.AimPoint.Value);
            // The bot keeps its own yaw, separate from the human's mirrored _localCraneYaw.
            _botCraneYaw = Mathf.MoveTowardsAngle(_botCraneYaw, desiredYaw, craneTraverse * Time.deltaTime);
            bot.SetAimYaw(_botCraneYaw);

            // The bot fires only when within 8 degrees of its target yaw; for example, 30 against
            // a wanted 36 differs by 6 and fires.
            if (State.Value == HookState.Idle && bot.IsHeld(CrewPlayer.Buttons.Primary)
                && !_vehicle.Stations.IsFrozen(StationId.Collector)
                && Mathf.Abs(Mathf.DeltaAngle(_botCraneYaw, desiredYaw)) < 8f)
            {
                ServerFire(bot.AimPoint.Value);
            }
            if (bot.IsHeld(CrewPlayer.Buttons.Secondary))
            {
                ServerMagnet();  // self-checked (MagnetReady)
            }
        }

        // --- Collector RPCs ---

        private bool IsCollector(ulong senderClientId)
        {
            // A sender counts only if it maps to a human whose crew station is Collector; bots
            // never go through these RPCs.
            return CrewPlayer.TryGetHuman(senderClientId, out CrewPlayer p) && _vehicle.Stations.StationOf(p.CrewId) == StationId.Collector;
        }

        [Rpc(SendTo.Server)]
        private void FireRpc(Vector3 aimPoint, RpcParams rpcParams = default)
        {
            if (!IsCollector(rpcParams.Receive.SenderClientId)) return;
            ServerFire(aimPoint);
        }

        private void ServerFire(Vector3 aimPoint)
        {
            // Any request outside Idle or while the vehicle is locked is dropped silently.
            if (State.Value != HookState.Idle || _vehicle.Systems.IsGameOver || _vehicle.IsParkedForNight
                || (_vehicle.Repair != null && _vehicle.Repair.Repairing.Value)
                || _vehicle.Stations.IsFrozen(StationId.Collector)) return;

            // The hook flies along the crane's heading, as far out as the aim point (capped at Range).
            Vector3 tip = craneTip.position;
            // Only the horizontal distance to the aim sets how far the hook goes; the direction is
            // the pivot's flat forward. For example, tip (0,2,0) and aim (3,0,4) give 5, and with
            // Range 20 the target lies 5 units along the crane heading.
            Vector3 horizontal = new Vector3(aimPoint.x - tip.x, 0f, aimPoint.z - tip.z);
            float reach = Mathf.Min(horizontal.magnitude, Range);
            Vector3 fwd = cranePivot.forward;
            fwd.y = 0f;
            fwd.Normalize();
            _target = tip + fwd * reach;
            _target.y = 0.5f;  // crate centre height above the ground

            // The flight starts from the tip each time.
            HookPosition.Value = tip;
            State.Value = HookState.Flying;
        }

        [Rpc(SendTo.Server)]
        private void MagnetRpc(RpcParams rpcParams = default)
        {
            if (!IsCollector(rpcParams.Receive.SenderClientId)) return;
            ServerMagnet();
        }

        /// <summary>
        /// Returns how many crates were taken, or 0 when rejected by the gates. Once past the
        /// gates, the cooldown restarts even if nothing was in range.
        /// </summary>
        public int ServerMagnet()
        {
            if (!IsServer || !MagnetReady || _vehicle.Systems.IsGameOver || _vehicle.IsParkedForNight
                || (_vehicle.Repair != null && _vehicle.Repair.Repairing.Value)
                || _vehicle.Stations.IsFrozen(StationId.Collector)) return 0;

            float radius = MagnetRadius;
            int level = MagnetLevel;
            // The search is widened by the hull half-size and capped at 32 results; the loop then
            // keeps only crates within radius of the vehicle per TargetMath.Distance.
            LootCrate.ServerFindFree(transform.position, radius + VehicleController.HullHalfSize.y, 32, _found);
            int taken = 0;
            foreach (LootCrate crate in _found)
            {
                // The level's MagnetCount caps how many crates one pulse takes.
                if (taken >= UpgradeCatalog.MagnetCount(level)) break;
                if (TargetMath.Distance(_vehicle, crate.transform.position) > radius) continue;  // inclusive: the grazed crate counts
                crate.Hooked.Value = true;
                _magnetized.Add(crate);
                taken++;
            }
            MagnetReadyAt.Value = ServerNow + UpgradeCatalog.MagnetCooldown(level);
            // Every peer gets the pulse effects, with the count of crates caught.
            MagnetPulseRpc(radius, taken);
            return taken;
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void MagnetPulseRpc(float radius, int taken)
        {
            GameAudio.Play(Sfx.Harpoon, craneTip.position);
            Fx.GroundMarker(transform.position, radius + VehicleController.HullHalfSize.x, 0.35f, Palette.Rime4);
            // The burst grows with the catch: 3 crates give 12 particles.
            Fx.Burst(craneTip.position, Palette.Rime4, 6 + taken * 2);
            Fx.Flash(craneTip.position, Palette.Rime5, 0.9f, 0.1f, 2f);
        }

        [Rpc(SendTo.Server)]
        private void ReleaseRpc(RpcParams rpcParams = default)
        {
            if (!IsCollector(rpcParams.Receive.SenderClientId)) return;
            // Release only acts on an attached load; a flying or retracting hook is unaffected.
            if (State.Value == HookState.Attached) DetachAndRetract();
        }

        // --- Server ---

        public void ServerResetHook()
        {
            // Drops the hook load and all magnet crates, clears the cooldown and sets Idle at
            // once, with no retract.
            if (!IsServer) return;
            ReleaseAll();
            foreach (LootCrate crate in _magnetized)
            {
                if (crate != null && crate.IsSpawned) crate.Hooked.Value = false;
            }
            _magnetized.Clear();
            MagnetReadyAt.Value = 0d;
            State.Value = HookState.Idle;
        }

        private void ServerSimulate(float dt)
        {
            Vector3 tip = craneTip.position;
            // Magnet crates are pulled before the hook state is handled, in every state.
            PullMagnetized(tip, dt);

            switch (State.Value)
            {
                case HookState.Flying:
                {
                    // At hookSpeed 30 and dt 0.02 the hook moves 0.6 units per frame.
                    Vector3 next = Vector3.MoveTowards(HookPosition.Value, _target, hookSpeed * dt);
                    HookPosition.Value = next;
                    // Arrival means within 0.1 units of the target.
                    if ((next - _target).sqrMagnitude <= 0.01f)
                    {
                        // Grabs up to GrabCount crates within GrabRadius of the landing point;
                        // with none found, the hook comes straight back.
                        LootCrate.ServerFindFree(next, GrabRadius, GrabCount, _found);
                        foreach (LootCrate crate in _found)
                        {
                            crate.Hooked.Value = true;
                            _attached.Add(crate);
                        }
                        State.Value = _attached.Count > 0 ? HookState.Attached : HookState.Retracting;
                    }
                    break;
                }

                case HookState.Attached:
                {
                    // Crates collected or despawned elsewhere fall off the hook here.
                    _attached.RemoveAll(crate => crate == null || !crate.IsSpawned);
                    if (_attached.Count == 0)
                    {
                        State.Value = HookState.Retracting;
                        break;
                    }

                    // Dragged further from the tip than the line allows: the line snaps.
                    Vector3 held = _attached[0].transform.position;
                    // Only the first crate is checked, on the flat plane.
                    if (Vector3.Distance(Flat(tip), Flat(held)) > snapDistance)
                    {
                        SnappedRpc(held);
                        DetachAndRetract();
                        break;
                    }

                    // Read once, so every crate this frame either reels or does not.
                    bool reeling = CollectorReeling();
                    // Iterate backward: collected crates are removed inside the loop.
                    for (int i = _attached.Count - 1; i >= 0; i--)
                    {
                        LootCrate crate = _attached[i];
                        if (reeling) crate.ServerPullTowards(tip, ReelSpeed * crate.ReelSpeedMultiplier * dt);
                        // Unreeled crates are still taken in if they drift within reach.
                        if (Vector3.Distance(Flat(tip), Flat(crate.transform.position)) <= collectDistance)
                        {
                            _attached.RemoveAt(i);
                            ServerTakeIntoVehicle(crate);
                        }
                    }

                    if (_attached.Count == 0) { State.Value = HookState.Retracting; break; }

                    // The hook is drawn 1.1 units above the first remaining crate.
                    HookPosition.Value = _attached[0].transform.position + Vector3.up * 1.1f;
                    break;
                }

                case HookState.Retracting:
                {
                    Vector3 next = Vector3.MoveTowards(HookPosition.Value, tip, retractSpeed * dt);
                    HookPosition.Value = next;
                    // Back means within 0.2 units of the tip.
                    if ((next - tip).sqrMagnitude < 0.04f) State.Value = HookState.Idle;
                    break;
                }
            }
        }

        private void PullMagnetized(Vector3 tip, float dt)
        {
            // Iterates backward because despawned and collected crates are removed in the loop.
            for (int i = _magnetized.Count - 1; i >= 0; i--)
            {
                LootCrate crate = _magnetized[i];
                if (crate == null || !crate.IsSpawned) { _magnetized.RemoveAt(i); continue; }
                // Magnet pull uses its own fixed speed and does not depend on the Collector
                // holding a button.
                crate.ServerPullTowards(tip, magnetPullSpeed * dt);
                if (Vector3.Distance(Flat(tip), Flat(crate.transform.position)) <= collectDistance)
                {
                    _magnetized.RemoveAt(i);
                    ServerTakeIntoVehicle(crate);
                }
            }
        }

        // The Collector reels by holding Primary, unless the vehicle is being repaired or the station is frozen.
        private bool CollectorReeling()
        {
            return _vehicle.Stations.TryGetOccupant(StationId.Collector, out CrewPlayer c)
                   && c.IsHeld(CrewPlayer.Buttons.Primary)
                   && (_vehicle.Repair == null || !_vehicle.Repair.Repairing.Value)
                   && !_vehicle.Stations.IsFrozen(StationId.Collector);
        }

        private void ServerTakeIntoVehicle(LootCrate crate)
        {
            // Amount is read before adding, since a partial take rewrites it. For example, 10
            // offered and 6 accepted leaves a crate of 4.
            LootKind kind = crate.Kind.Value;
            int amount = crate.Amount.Value;
            int accepted = _vehicle.Systems.ServerAddLoot(kind, amount);

            // Effects play only when something actually went into the hold.
            if (accepted > 0) CollectedRpc(kind, accepted);

            if (accepted >= amount) crate.ServerCollect();
            else
            {
                crate.ServerSetAmount(amount - accepted);
                // The caller has already removed the crate from its list, so it is no longer
                // pulled.
                crate.Hooked.Value = false;   // hold left it behind, free for someone else
                if (Time.time >= _cargoFullNewsAt && GameCycle.Instance != null)
                {
                    // The cargo-full announcement is sent at most once every 8 seconds.
                    _cargoFullNewsAt = Time.time + 8f;
                    GameCycle.Instance.ServerAnnounceCargoFull();
                }
            }
        }

        private void ReleaseAll()
        {
            // Entries may already be destroyed or despawned, so each is checked before unhooking.
            foreach (LootCrate crate in _attached)
            {
                if (crate != null && crate.IsSpawned) crate.Hooked.Value = false;
            }
            _attached.Clear();
        }

        private void DetachAndRetract()
        {
            ReleaseAll();
            State.Value = HookState.Retracting;
        }

        // Loot taken into the hold: the sound and a burst at the crane tip for everyone.
        [Rpc(SendTo.ClientsAndHost)]
        private void CollectedRpc(LootKind kind, int amount)
        {
            GameAudio.Play(Sfx.Loot, craneTip.position);
            // Particle count grows with amount up to 5 extra: 12 gives 8.
            Fx.Burst(craneTip.position, kind == LootKind.Fuel ? Palette.Fire6 : Palette.Rust4, 3 + Mathf.Min(amount, 5));
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void SnappedRpc(Vector3 at)
        {
            Fx.Burst(at + Vector3.up, Palette.Rust3, 5);
        }

        private void UpdateVisuals()
        {
            // Every peer plays the fire sound when it first sees the state become Flying.
            if (State.Value != _shownState)
            {
                _shownState = State.Value;
                if (_shownState == HookState.Flying) GameAudio.Play(Sfx.Harpoon, craneTip.position);
            }

            bool localIsCollector = _vehicle.Stations.LocalStation == StationId.Collector;
            float desiredYaw = _shownCraneYaw;

            if (localIsCollector)
            {
                desiredYaw = _localCraneYaw;
            }
            else
            {
                // Other peers follow the occupant's replicated yaw; with the seat empty the crane
                // keeps its last shown yaw.
                if (_vehicle.Stations.TryGetOccupant(StationId.Collector, out CrewPlayer c)) desiredYaw = c.AimYaw.Value;
            }

            // The local Collector sees its own yaw exactly; everyone else eases toward the
            // replicated yaw at 1.5 times the traverse rate.
            _shownCraneYaw = localIsCollector
                ? desiredYaw
                : Mathf.MoveTowardsAngle(_shownCraneYaw, desiredYaw, craneTraverse * 1.5f * Time.deltaTime);
            cranePivot.localRotation = Quaternion.Euler(0f, _shownCraneYaw, 0f);

            bool show = State.Value != HookState.Idle;
            // When idle the hook is parked at the tip and the cable is hidden.
            Vector3 hookWorld = show ? HookPosition.Value : craneTip.position;
            if (hookVisual != null) hookVisual.position = hookWorld;
            if (cable != null)
            {
                cable.enabled = show;
                cable.SetPosition(0, craneTip.position);
                cable.SetPosition(1, hookWorld);
            }
        }

        private float LocalYawTo(Vector3 worldPoint)
        {
            // Converting to vehicle space makes the yaw relative to the hull: a point straight
            // ahead gives 0 and one directly to the right gives 90.
            Vector3 toTarget = transform.InverseTransformDirection(worldPoint - cranePivot.position);
            return Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Drops height so distance checks ignore crate and tip elevation.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
