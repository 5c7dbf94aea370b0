/*
 * Keeps a per-peer registry of crew avatars keyed by network object id, a second map from owning
 * client id to that client's human avatar, and a pointer to the human avatar this peer owns. On
 * spawn the server sets the bot flag and the lowest free player number, then either attaches a bot
 * component or seats the human on the active vehicle. On despawn it frees the seat and removes
 * registry entries only when they still point at this instance. Each frame the owning human reads
 * its input and writes rounded move, button and aim values into owner-writable network variables,
 * skipping small changes, while bot values arrive through ServerSetBotInput on the server.
 */
using System.Collections.Generic;
using GarteTo.Controls;
using GarteTo.Core;
using GarteTo.Gameplay;
using GarteTo.Rendering;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GarteTo.Net
{
    /// <summary>
    /// One avatar per crew member (human or bot). Never simulates: the owning client
    /// only publishes the input (<c>Move</c> / <c>AimPoint</c>) and intent (<c>HeldButtons</c> /
    /// station hop RPCs), the server simulates.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class CrewPlayer : NetworkBehaviour
    {
        /// <summary>How far from the vehicle (on the ground plane) the synthesised
        /// aim point of the right stick is placed.</summary>
        private const float GamepadAimRange = 12f;

        /// <summary>Clears the static registries when entering play mode without a domain reload.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            s_ByCrewId.Clear();
            s_HumanByClient.Clear();
            Local = null;
        }

        public static CrewPlayer Local { get; private set; }

        /// <summary>
        /// The dictionary's live value view is returned, so it reflects later spawns and despawns,
        /// and enumerating it while an avatar spawns or despawns throws.
        /// </summary>
        public static IReadOnlyCollection<CrewPlayer> All => s_ByCrewId.Values;

        public static bool TryGet(ulong crewId, out CrewPlayer player) => s_ByCrewId.TryGetValue(crewId, out player);

        public static bool TryGetHuman(ulong clientId, out CrewPlayer player) => s_HumanByClient.TryGetValue(clientId, out player);

        /// <summary>Human avatars, one per connected client; every peer holds the count.</summary>
        public static int HumanCount => s_HumanByClient.Count;

        /// <summary>
        /// Read only on the server inside OnNetworkSpawn, so it has to be set before the object
        /// spawns; elsewhere the synced Bot variable is what counts.
        /// </summary>
        public bool SpawnAsBot { get; set; }

        public CrewInput Input { get; private set; }

        /// <summary>Test/debug hook: when set, the owner publishes this synthesised move vector
        /// instead of reading <c>CrewInput.Move</c>.</summary>
        public Vector2? DebugMove { get; set; }

        /// <summary>Sets this avatar's aim yaw. Only the owner writes it, and only when it
        /// changed by more than half a degree.</summary>
        public void SetAimYaw(float yaw)
        {
            // DeltaAngle takes the shortest signed difference, so going from 359.8 to 0.1 counts
            // as 0.3 degrees and writes nothing.
            if (IsOwner && Mathf.Abs(Mathf.DeltaAngle(AimYaw.Value, yaw)) > 0.5f)
                AimYaw.Value = yaw;
        }

        /// <summary>
        /// Number and Bot keep the default server write permission and are filled in
        /// OnNetworkSpawn, while the four variables below are written by the owner.
        /// </summary>
        public readonly NetworkVariable<byte> Number = new(0);
        public readonly NetworkVariable<bool> Bot = new(false);
        public readonly NetworkVariable<Vector2> Move = new(Vector2.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<Vector3> AimPoint = new(Vector3.zero, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<float> AimYaw = new(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<byte> HeldButtons = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

        /// <summary>
        /// The avatar's network object id doubles as its crew id, which is also the key the
        /// vehicle's station table uses.
        /// </summary>
        public ulong CrewId => NetworkObjectId;

        public bool IsBot => Bot.Value;

        public Color Color => Palette.Player(Number.Value);

        public string Title => IsBot ? $"P{Number.Value} · бот" : $"P{Number.Value}";

        public StationId Station
        {
            get
            {
                var vehicle = VehicleController.Active;
                // Looked up on every read and None while no vehicle is active.
                return vehicle != null ? vehicle.Stations.StationOf(CrewId) : StationId.None;
            }
        }

        [System.Flags]
        public enum Buttons : byte
        {
            None = 0,
            Primary = 1 << 0,
            Secondary = 1 << 1,
            Action1 = 1 << 2,
            Action2 = 1 << 3,
            Work = 1 << 4,
        }

        /// <summary>
        /// With a combined mask this is true if any of its bits is held, e.g. Primary|Work against
        /// a stored 16 gives true.
        /// </summary>
        public bool IsHeld(Buttons button) => (HeldButtons.Value & (byte)button) != 0;

        public override void OnNetworkSpawn()
        {
            if (IsServer)
            {
                Bot.Value = SpawnAsBot;
                // NextFreeNumber skips this instance, so it does not matter that this avatar is
                // registered only after numbering.
                Number.Value = NextFreeNumber();
            }

            s_ByCrewId[CrewId] = this;
            if (!IsBot)
            {
                // Only human avatars enter the per-client map; a later human spawn for the same
                // owner id overwrites the entry.
                s_HumanByClient[OwnerClientId] = this;
            }

            // Only the owning human gets Local and a CrewInput; Update returns while Input is
            // null, so bots and remote copies publish nothing from here.
            if (IsOwner && !IsBot)
            {
                Local = this;
                Input = new CrewInput();
            }

            if (IsServer)
            {
                if (IsBot)
                    gameObject.AddComponent<CrewBot>();
                var vehicle = VehicleController.Active;
                // Seating happens only if a vehicle is already active when this avatar spawns.
                if (vehicle != null && !IsBot)
                    vehicle.Stations.ServerSeatHuman(CrewId);
            }
        }

        public override void OnNetworkDespawn()
        {
            if (IsServer)
            {
                var vehicle = VehicleController.Active;
                if (vehicle != null && vehicle.IsSpawned)
                    vehicle.Stations.ServerRelease(CrewId);
            }

            // The identity checks stop a stale despawn from removing a newer avatar that already
            // took the same key.
            if (s_ByCrewId.TryGetValue(CrewId, out var existing) && existing == this)
                s_ByCrewId.Remove(CrewId);
            if (s_HumanByClient.TryGetValue(OwnerClientId, out var human) && human == this)
                s_HumanByClient.Remove(OwnerClientId);
            if (Local == this)
                Local = null;

            Input?.Dispose();
            Input = null;
        }

        private void Update()
        {
            if (!IsSpawned || !IsOwner)
                return;
            if (Input == null)
                return;
            if (Input.GameplayBlocked)
            {
                // While gameplay input is blocked, stop steering and release all held buttons.
                if (Move.Value != Vector2.zero)
                    Move.Value = Vector2.zero;
                if (HeldButtons.Value != 0)
                    HeldButtons.Value = 0;
                return;
            }

            // Hop requests are sent before the move, button and aim values are refreshed for this
            // frame.
            UpdateHop();
            UpdateMove();
            UpdateButtons();
            UpdateAimPoint();
        }

        /// <summary>Server-side input for a bot avatar; ignored for humans and on clients.</summary>
        public void ServerSetBotInput(Vector2 move, Vector3 aimPoint, byte buttons)
        {
            if (!IsServer || !IsBot)
                return;
            // Changes shorter than 0.01 (squared 0.0001) are dropped to avoid needless syncs.
            if ((Move.Value - move).sqrMagnitude > 0.0001f)
                Move.Value = move;

            // Rounding to 0.1 and then requiring a squared change above 0.0025 means only a whole
            // rounding step writes, e.g. 3.04 rounds to 3.0 and matches a stored 3.0, while 3.06
            // rounds to 3.1 and writes.
            aimPoint = new Vector3(
                Mathf.Round(aimPoint.x * 10f) / 10f,
                Mathf.Round(aimPoint.y * 10f) / 10f,
                Mathf.Round(aimPoint.z * 10f) / 10f);
            if ((AimPoint.Value - aimPoint).sqrMagnitude > 0.0025f)
                AimPoint.Value = aimPoint;

            if (HeldButtons.Value != buttons)
                HeldButtons.Value = buttons;
        }

        private void UpdateHop()
        {
            var vehicle = VehicleController.Active;
            if (vehicle == null)
                return;
            // Each hop action's index is cast straight to StationId, so the Hop array order must
            // match the StationId values.
            for (int i = 0; i < Input.Hop.Length; i++)
            {
                if (Input.Hop[i].WasPressedThisFrame())
                    vehicle.Stations.RequestHopRpc((StationId)i);
            }
        }

        private void UpdateMove()
        {
            Vector2 raw = DebugMove ?? Input.Move.ReadValue<Vector2>();
            // Quantise so the value only writes (and syncs) when it really changes.
            raw = new Vector2(Mathf.Round(raw.x * 20f) / 20f, Mathf.Round(raw.y * 20f) / 20f);
            // After rounding to steps of 0.05, one step gives a squared change of 0.0025, which
            // passes the 0.0001 check, while 0.51 and 0.52 both round to 0.5 and write nothing.
            if ((Move.Value - raw).sqrMagnitude > 0.0001f)
                Move.Value = raw;
        }

        private void UpdateButtons()
        {
            // The mask is rebuilt from zero every frame, so a released button drops out of the
            // next write.
            byte mask = 0;
            if (Input.PrimaryHeld) mask |= (byte)Buttons.Primary;
            if (Input.SecondaryHeld) mask |= (byte)Buttons.Secondary;
            if (Input.Action1.IsPressed()) mask |= (byte)Buttons.Action1;
            if (Input.Action2.IsPressed()) mask |= (byte)Buttons.Action2;
            if (Input.Work.IsPressed()) mask |= (byte)Buttons.Work;
            if (HeldButtons.Value != mask)
                HeldButtons.Value = mask;
        }

        private void UpdateAimPoint()
        {
            // While the pointer is over UI, the aim point stays as it was.
            if (CrewInput.UiPointerBlocked)
                return;

            var vehicle = VehicleController.Active;
            Vector3 origin = vehicle != null ? vehicle.transform.position : Vector3.zero;
            // When parked for the night, aiming is relative to the base centre instead of the
            // vehicle.
            if (vehicle != null && vehicle.IsParkedForNight)
                origin = BaseLayout.Center;
            // If neither stick nor mouse gives a new point, the previous value passes through the
            // rounding unchanged and nothing is written.
            Vector3 point = AimPoint.Value;

            Vector2 stick = Input.AimStick.ReadValue<Vector2>();
            // A squared magnitude of 0.06 is a dead zone of about 0.245, and a stick past it takes
            // precedence over the mouse.
            if (stick.sqrMagnitude > 0.06f)
            {
                // The point is placed 12 units from the origin along the stick's screen direction
                // mapped to the world, then flattened onto the ground plane.
                point = origin + IsoMath.ScreenToWorldDir(stick.normalized) * GamepadAimRange;
                point.y = 0f;
            }
            else if (CrewInput.TryGetMouse(out var screenPos)
                && PixelPerfectRig.Instance != null
                && PixelPerfectRig.Instance.ScreenToGround(screenPos, 0f, out var groundPoint))
            {
                point = groundPoint;
                var station = vehicle != null ? vehicle.Stations.StationOf(CrewId) : StationId.None;
                // On these two stations the aim snaps to a visible enemy under the cursor when one
                // is found; otherwise the ground point stays.
                if (station == StationId.Gunner || station == StationId.Shooter)
                {
                    if (PixelPerfectRig.Instance.ScreenToVisibleEnemy(screenPos, out var enemyAim))
                        point = enemyAim;
                }
            }

            point = new Vector3(
                Mathf.Round(point.x * 10f) / 10f,
                Mathf.Round(point.y * 10f) / 10f,
                Mathf.Round(point.z * 10f) / 10f);
            if ((AimPoint.Value - point).sqrMagnitude > 0.0025f)
                AimPoint.Value = point;
        }

        private byte NextFreeNumber()
        {
            // Scans 1 to MaxPlayers and returns the first number no other registered avatar uses,
            // e.g. with 1 and 3 taken it returns 2, and 0 when all are taken.
            for (byte number = 1; number <= NetBootstrap.MaxPlayers; number++)
            {
                bool taken = false;
                foreach (var player in s_ByCrewId.Values)
                {
                    if (player != this && player.Number.Value == number)
                    {
                        taken = true;
                        break;
                    }
                }

                if (!taken)
                    return number;
            }

            return 0;
        }

        private static readonly Dictionary<ulong, CrewPlayer> s_ByCrewId = new();
        private static readonly Dictionary<ulong, CrewPlayer> s_HumanByClient = new();
    }
}
