// Stand-in for the Input System's controls (InputControl, UnityEngine.InputSystem.Controls), written for this
// project: a control holds the value a test sets; a value set between frames reads as changed in the next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        readonly Dictionary<string, InputControl> m_Children = new(StringComparer.OrdinalIgnoreCase);
        protected InputControl(string name) { this.name = name; }
        public string name { get; }
        protected T Add<T>(T child) where T : InputControl { m_Children[child.name] = child; return child; }
        /// <summary>The child a binding path names, e.g. "x" of a stick, "w" of a keyboard.</summary>
        internal InputControl Child(string childName) => m_Children.TryGetValue(childName, out var c) ? c : null;
        /// <summary>The value now or in the previous frame; a float control's value is in x.</summary>
        internal abstract Vector2 Sample(bool previous);
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        TValue m_Value, m_Before;
        int m_SetFrame = -2;
        protected InputControl(string name) : base(name) { }
        public TValue ReadValue() => m_Value;
        /// <summary>A set made during Time.frameCount F (that frame, or between it and the next) counts as a
        /// change in frames F and F + 1; before that window closes the previous value is the one before the set.</summary>
        internal TValue Value(bool previous) => previous && Time.frameCount - m_SetFrame is 0 or 1 ? m_Before : m_Value;
        /// <summary>Sets the control's value, as the device would report it (the test hook).</summary>
        public virtual void SetValue(TValue value)
        {
            if (m_SetFrame != Time.frameCount) { m_Before = m_Value; m_SetFrame = Time.frameCount; }
            m_Value = value;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public AxisControl(string name) : base(name) { }
        internal override Vector2 Sample(bool previous) => new Vector2(Value(previous), 0f);
    }

    public class ButtonControl : AxisControl
    {
        internal const float PressPoint = 0.5f;
        public ButtonControl(string name) : base(name) { }
        public bool isPressed => ReadValue() >= PressPoint;
        public bool wasPressedThisFrame => isPressed && Value(true) < PressPoint;
        public bool wasReleasedThisFrame => !isPressed && Value(true) >= PressPoint;
        /// <summary>Presses (value 1) or releases (0) the button (the test hook; SetValue gives partial values).</summary>
        public void SetPressed(bool pressed) => SetValue(pressed ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string name) : base(name) { }
    }

    /// <summary>Setting the vector also sets its "x" and "y" children, which bindings may name.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        readonly AxisControl m_X, m_Y;
        public Vector2Control(string name) : base(name) { m_X = Add(new AxisControl("x")); m_Y = Add(new AxisControl("y")); }
        public override void SetValue(Vector2 value) { base.SetValue(value); m_X.SetValue(value.x); m_Y.SetValue(value.y); }
        internal override Vector2 Sample(bool previous) => Value(previous);
    }

    public class StickControl : Vector2Control
    {
        public StickControl(string name) : base(name) { }
    }

    public class DpadControl : InputControl
    {
        public DpadControl(string name) : base(name)
        {
            up = Add(new ButtonControl("up")); down = Add(new ButtonControl("down"));
            left = Add(new ButtonControl("left")); right = Add(new ButtonControl("right"));
        }
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
        internal override Vector2 Sample(bool previous)
            => new Vector2(right.Value(previous) - left.Value(previous), up.Value(previous) - down.Value(previous));
    }
}
