// Stand-in for the Input System's InputAction, written for this project: an enabled action reads, when asked,
// the controls its binding paths name on the current devices; of several bindings the most actuated one wins.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Reads, on each call, the controls that binding paths name on the current devices, unlike the
    /// real event-driven actions; this enum also lacks the real PassThrough type.
    /// </summary>
    public enum InputActionType { Value, Button }

    public sealed class InputAction : IDisposable
    {
        /// <summary>A path such as "&lt;Keyboard&gt;/w" or "&lt;Gamepad&gt;/leftStick/x", or a composite
        /// ("2DVector" or "Dpad" with up/down/left/right parts, "1DAxis" with negative/positive) over such paths.</summary>
        internal sealed class Binding
        {
            internal string Composite;
            internal string[] Path;
            internal readonly List<(string part, Binding binding)> Parts = new();

            internal static Binding Parse(string path)
            {
                int close = path.IndexOf('>');
                // Here a path must begin with a <Layout> part; the real parser also accepts other
                // path forms.
                if (!path.StartsWith("<") || close < 0) throw new NotSupportedException($"Binding path '{path}' is not <Device>/control.");
                var rest = path.Substring(close + 1).Split('/', StringSplitOptions.RemoveEmptyEntries);
                var segments = new string[rest.Length + 1];
                segments[0] = path.Substring(1, close - 1);
                rest.CopyTo(segments, 1);
                return new Binding { Path = segments };
            }

            InputControl Resolve()
            {
                // Only the current Keyboard, Mouse and Gamepad match here, while the real class
                // binds every device of any matching layout.
                InputControl control = Path[0] switch
                {
                    "Keyboard" => Keyboard.current,
                    "Mouse" => Mouse.current,
                    "Gamepad" => Gamepad.current,
                    _ => null
                };
                for (int i = 1; i < Path.Length && control != null; i++) control = control.Child(Path[i]);
                return control;
            }

            float Part(string name, bool previous)
            {
                float value = 0f;
                foreach (var (part, binding) in Parts)
                    if (string.Equals(part, name, StringComparison.OrdinalIgnoreCase)) value = Mathf.Max(value, binding.Sample(previous).x);
                return value;
            }

            internal Vector2 Sample(bool previous)
            {
                if (Composite == null) return Resolve()?.Sample(previous) ?? Vector2.zero;
                if (Composite == "1DAxis") return new Vector2(Part("positive", previous) - Part("negative", previous), 0f);
                return new Vector2(Part("right", previous) - Part("left", previous), Part("up", previous) - Part("down", previous)).normalized;
            }
        }

        public struct CompositeSyntax
        {
            readonly Binding m_Composite;
            internal CompositeSyntax(Binding composite) { m_Composite = composite; }
            public CompositeSyntax With(string name, string binding)
            {
                m_Composite.Parts.Add((name, Binding.Parse(binding)));
                return this;
            }
        }

        readonly List<Binding> m_Bindings = new();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() { enabled = false; m_Bindings.Clear(); }

        public void AddBinding(string path) => m_Bindings.Add(Binding.Parse(path));
        public CompositeSyntax AddCompositeBinding(string composite)
        {
            // The real class also supports other composites, such as ButtonWithOneModifier, which
            // throw here.
            if (composite != "2DVector" && composite != "Dpad" && composite != "1DAxis")
                throw new NotSupportedException($"Composite '{composite}' is not stood in for.");
            var binding = new Binding { Composite = composite };
            m_Bindings.Add(binding);
            return new CompositeSyntax(binding);
        }

        Vector2 Read(bool previous)
        {
            var best = Vector2.zero;
            if (!enabled) return best;
            foreach (var b in m_Bindings)
            {
                var v = b.Sample(previous);
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        /// <summary>float or Vector2, as the bindings give; 0 while disabled.</summary>
        public TValue ReadValue<TValue>() where TValue : struct
        {
            var v = Read(false);
            if (typeof(TValue) == typeof(float)) return (TValue)(object)v.x;
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)v;
            throw new InvalidOperationException($"Cannot read action '{name}' as {typeof(TValue).Name}.");
        }

        public bool IsPressed() => Read(false).magnitude >= Controls.ButtonControl.PressPoint;
        public bool WasPressedThisFrame() => IsPressed() && Read(true).magnitude < Controls.ButtonControl.PressPoint;
    }
}
