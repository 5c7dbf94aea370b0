using UnityEngine;
using UnityEngine.InputSystem;

namespace GarteTo.Controls
{
    /// <summary>
    /// One player's input bindings.
    ///
    /// Why actions and not hard-wired Keyboard.current.wKey: a game pad
    /// arrives on the SAME action as a second binding, and there is no
    /// per-device polling.
    /// </summary>
    public sealed class CrewInput : System.IDisposable
    {
        // ---- movement (avatar) ----
        public readonly InputAction Move;        // WASD / left stick

        // ---- driving ----
        public readonly InputAction Steer;       // Left/Right arrows / left stick x
        public readonly InputAction Throttle;    // W / Up / RT
        public readonly InputAction Brake;       // S / Down / LT
        public readonly InputAction Clutch;      // C / Y
        public readonly InputAction GearUp;      // .
        public readonly InputAction GearDown;    // ,

        // ---- local turret aim (right stick) ----
        public readonly InputAction AimStick;

        // ---- context actions ----
        public readonly InputAction Primary;     // LMB / RT
        public readonly InputAction Secondary;   // RMB / LT
        public readonly InputAction Action1;     // Space / south
        public readonly InputAction Action2;     // LShift / east
        public readonly InputAction Work;        // E / west
        public readonly InputAction[] Hop;        // 1-4 / dpad — hop to that station

        private readonly InputAction[] _all;

        /// <summary>A modal UI is open: gameplay input is blocked.</summary>
        public static bool UiModalBlocked { get; set; }

        /// <summary>The pointer is over UI: pointer buttons are blocked.</summary>
        public static bool UiPointerBlocked { get; set; }

        public bool GameplayBlocked => UiModalBlocked;

        public bool PrimaryHeld => !UiModalBlocked && !UiPointerBlocked && Primary.IsPressed();
        public bool PrimaryDown => !UiModalBlocked && !UiPointerBlocked && Primary.WasPressedThisFrame();
        public bool SecondaryHeld => !UiModalBlocked && !UiPointerBlocked && Secondary.IsPressed();
        public bool SecondaryDown => !UiModalBlocked && !UiPointerBlocked && Secondary.WasPressedThisFrame();

        public CrewInput()
        {
            Move = new InputAction("Move", InputActionType.Value);
            Move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w")
                .With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a")
                .With("Right", "<Keyboard>/d");
            Move.AddBinding("<Gamepad>/leftStick");

            Steer = new InputAction("Steer", InputActionType.Value);
            Steer.AddCompositeBinding("1DAxis")
                .With("Negative", "<Keyboard>/leftArrow")
                .With("Positive", "<Keyboard>/rightArrow");
            Steer.AddBinding("<Gamepad>/leftStick/x");

            Throttle = new InputAction("Throttle", binding: "<Keyboard>/w");
            Throttle.AddBinding("<Keyboard>/upArrow");
            Throttle.AddBinding("<Gamepad>/rightTrigger");

            Brake = new InputAction("Brake", binding: "<Keyboard>/s");
            Brake.AddBinding("<Keyboard>/downArrow");
            Brake.AddBinding("<Gamepad>/leftTrigger");

            Clutch = new InputAction("Clutch", binding: "<Keyboard>/c");
            Clutch.AddBinding("<Gamepad>/buttonNorth"); // Y

            GearUp = Button("GearUp", "<Gamepad>/rightShoulder");
            GearUp.AddBinding("<Keyboard>/period");
            GearDown = Button("GearDown", "<Gamepad>/leftShoulder");
            GearDown.AddBinding("<Keyboard>/comma");

            AimStick = new InputAction("AimStick", binding: "<Gamepad>/rightStick");

            Primary = Button("Primary", "<Mouse>/leftButton", "<Gamepad>/rightTrigger");
            Secondary = Button("Secondary", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            Action1 = Button("Action1", "<Keyboard>/space", "<Gamepad>/buttonSouth");
            Action2 = Button("Action2", "<Keyboard>/leftShift", "<Gamepad>/buttonEast");
            Work = Button("Work", "<Keyboard>/e", "<Gamepad>/buttonWest");

            Hop = new[]
            {
                Button("HopDriver", "<Keyboard>/1", "<Gamepad>/dpad/up"),
                Button("HopGunner", "<Keyboard>/2", "<Gamepad>/dpad/left"),
                Button("HopShooter", "<Keyboard>/3", "<Gamepad>/dpad/right"),
                Button("HopCollector", "<Keyboard>/4", "<Gamepad>/dpad/down"),
            };

            _all = new[]
            {
                Move, Steer, Throttle, Brake, Clutch, GearUp, GearDown,
                AimStick, Primary, Secondary, Action1, Action2, Work,
                Hop[0], Hop[1], Hop[2], Hop[3],
            };
            foreach (var a in _all) a.Enable();
        }

        /// <summary>
        /// The current mouse position, if a mouse exists; otherwise the
        /// default position and false.
        /// </summary>
        public static bool TryGetMouse(out Vector2 position)
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            position = mouse == null ? default : mouse.position.ReadValue();
            return mouse != null;
        }

        private static InputAction Button(string name, params string[] bindings)
        {
            var a = new InputAction(name, InputActionType.Button);
            foreach (var binding in bindings) a.AddBinding(binding);
            return a;
        }

        public void Dispose()
        {
            foreach (var a in _all)
            {
                a.Disable();
                a.Dispose();
            }
        }
    }
}
