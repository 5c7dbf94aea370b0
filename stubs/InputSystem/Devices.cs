// Stand-in for the Input System's devices (Keyboard, Mouse, Gamepad), written for this project: a keyboard
// and a mouse are always present; Gamepad.current stays null until a test sets one. Controls hold test-set state.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keys the game names or binds; a key's path name is its name with a lower-case first
    /// letter ("leftArrow"), digits without "Digit" ("1").</summary>
    public enum Key
    {
        None, Space, Tab, Escape, Comma, Period, LeftShift, LeftArrow, RightArrow, UpArrow, DownArrow,
        A, C, D, E, M, N, R, S, W, Digit1, Digit2, Digit3, Digit4, F1, F5, F6
    }

    public abstract class InputDevice : InputControl
    {
        protected InputDevice(string name) : base(name) { }
        internal override Vector2 Sample(bool previous) => Vector2.zero;
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] m_Keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];

        /// <summary>Settable so a test can swap in a fresh keyboard.</summary>
        public static Keyboard current { get; set; } = new Keyboard();

        public Keyboard() : base("Keyboard")
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None) continue;
                string n = key.ToString();
                m_Keys[(int)key] = Add(new KeyControl(n.StartsWith("Digit") ? n.Substring(5) : char.ToLowerInvariant(n[0]) + n.Substring(1)));
            }
        }

        public KeyControl this[Key key] => m_Keys[(int)key] ?? throw new ArgumentOutOfRangeException(nameof(key));

        /// <summary>The first key pressed this frame that the IMGUI event names, or null.</summary>
        internal UnityEngine.KeyCode? PressedThisFrame()
        {
            foreach (Key key in Enum.GetValues(typeof(Key)))
                if (key != Key.None && m_Keys[(int)key].wasPressedThisFrame && Enum.TryParse(key.ToString(), out UnityEngine.KeyCode code)) return code;
            return null;
        }
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl rKey => this[Key.R];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
    }

    public class Mouse : InputDevice
    {
        /// <summary>Settable so a test can swap in a fresh mouse or remove it (null).</summary>
        public static Mouse current { get; set; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            position = Add(new Vector2Control("position"));
            leftButton = Add(new ButtonControl("leftButton"));
            rightButton = Add(new ButtonControl("rightButton"));
        }

        /// <summary>Screen pixels.</summary>
        public Vector2Control position { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
    }

    public class Gamepad : InputDevice
    {
        /// <summary>Null until a test sets one (Gamepad.current = new Gamepad()).</summary>
        public static Gamepad current { get; set; }

        public Gamepad() : base("Gamepad")
        {
            leftStick = Add(new StickControl("leftStick"));
            rightStick = Add(new StickControl("rightStick"));
            leftTrigger = Add(new ButtonControl("leftTrigger"));
            rightTrigger = Add(new ButtonControl("rightTrigger"));
            leftShoulder = Add(new ButtonControl("leftShoulder"));
            rightShoulder = Add(new ButtonControl("rightShoulder"));
            buttonNorth = Add(new ButtonControl("buttonNorth"));
            buttonSouth = Add(new ButtonControl("buttonSouth"));
            buttonEast = Add(new ButtonControl("buttonEast"));
            buttonWest = Add(new ButtonControl("buttonWest"));
            startButton = Add(new ButtonControl("start"));
            dpad = Add(new DpadControl("dpad"));
        }

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl startButton { get; }
        public DpadControl dpad { get; }
    }
}
