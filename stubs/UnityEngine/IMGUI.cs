// Stand-in for Unity's immediate-mode GUI, written for this project: nothing is drawn. Each frame
// OnGUI (EngineLoop.GUIPass) runs with the frame's input event where there is one (mouse down, drag
// or up from the Mouse stand-in, else a key down from the Keyboard stand-in), then with Repaint;
// GUILayout places controls one under the other (or side by side in a horizontal group) from the
// top-left of the screen or an area, and a control reports a click when the event lands in its rect;
// a repeat button is true in every pass while the mouse is held inside its rect.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8 }
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, C = 99, E = 101, F = 102, M = 109, N = 110, R = 114, F1 = 282, F5 = 286, F6 = 287 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    public struct Matrix4x4
    {
        // Only scale and translation in x and y are carried (rotations are left out: nothing is drawn).
        public Vector3 scale, offset;
        public static Matrix4x4 identity => new Matrix4x4 { scale = Vector3.one };
        public static Matrix4x4 Scale(Vector3 s) => new Matrix4x4 { scale = s };
        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 s) => new Matrix4x4 { scale = s, offset = position };
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
            => new Matrix4x4 { scale = Vector3.Scale(a.scale, b.scale), offset = a.offset + Vector3.Scale(a.scale, b.offset) };
        /// <summary>
        /// A zero scale is treated as one here, so points keep their size; a real zero-scale matrix
        /// collapses them.
        /// </summary>
        public Vector3 MultiplyPoint(Vector3 p) => Vector3.Scale(scale == Vector3.zero ? Vector3.one : scale, p) + offset;
        public Vector3 InversePoint(Vector3 p)
        {
            var s = scale == Vector3.zero ? Vector3.one : scale;
            p -= offset;
            return new Vector3(p.x / s.x, p.y / s.y, p.z);
        }
    }

    public class Event
    {
        public static Event current { get; internal set; } = new Event();
        internal Vector2 m_ScreenMouse;
        public EventType type { get; set; } = EventType.Repaint;
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition => GUI.matrix.InversePoint(m_ScreenMouse);
        /// <summary>
        /// This marks the event as used by turning it into Layout, since this stub has no Used
        /// type; Unity sets EventType.Used.
        /// </summary>
        public void Use() => type = EventType.Layout;
    }


    public class GUIStyleState { public Color textColor { get; set; } = Color.white; }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            richText = other.richText; normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        /// <summary>
        /// This starts at 12; Unity's GUIStyle starts at 0, which means the font's default size.
        /// </summary>
        public int fontSize { get; set; } = 12;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        /// <summary>A line's height for the font size.</summary>
        internal float LineHeight => fontSize + 8f;
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
    }

    public static class GUIUtility
    {
        static int s_NextId;
        public static int hotControl { get; set; }
        /// <summary>
        /// This is a plain string here; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        /// <summary>
        /// This ignores hint and focus and counts up from 1 each pass; Unity's IDs depend on them.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus) => ++s_NextId;
        /// <summary>
        /// This does nothing here; Unity rotates GUI.matrix around the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
        internal static void BeginPass() => s_NextId = 0;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Runs a behaviour's OnGUI with this frame's input event, if any, then with Repaint.</summary>
        internal static void Pass(Behaviour behaviour)
        {
            var mouse = Mouse.current;
            var e = new Event();
            if (mouse != null)
            {
                Vector2 p = mouse.position.ReadValue();
                e.m_ScreenMouse = new Vector2(p.x, Screen.height - p.y);
                var left = mouse.leftButton;
                e.type = left.wasPressedThisFrame ? EventType.MouseDown : left.wasReleasedThisFrame ? EventType.MouseUp
                       : left.isPressed ? EventType.MouseDrag : EventType.Repaint;
            }
            if (e.type == EventType.Repaint && Keyboard.current != null && Keyboard.current.PressedThisFrame() is KeyCode key)
            {
                e.type = EventType.KeyDown;
                e.keyCode = key;
            }
            // No Layout pass is run here; Unity calls OnGUI with a Layout event before each other
            // event.
            if (e.type != EventType.Repaint) Send(behaviour, e);
            Send(behaviour, new Event { m_ScreenMouse = e.m_ScreenMouse });
        }

        static void Send(Behaviour behaviour, Event e)
        {
            Event.current = e;
            color = Color.white;
            enabled = true;
            matrix = Matrix4x4.identity;
            GUIUtility.BeginPass();
            GUILayout.BeginPass();
            behaviour.Send("OnGUI");
        }

        /// <summary>Where each control of the last pass stood on screen (top-left origin), by its text.</summary>
        internal static readonly Dictionary<string, Rect> s_Controls = new();

        static bool Hit(Rect rect, string text)
        {
            Vector3 min = matrix.MultiplyPoint(rect.min), max = matrix.MultiplyPoint(rect.max);
            s_Controls[text ?? ""] = new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
            return enabled && rect.Contains(Event.current.mousePosition);
        }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>True on the mouse-up of a click inside the rect.</summary>
        public static bool Button(Rect position, string text)
        {
            // Any mouse-up inside the rect counts here, wherever the press began; Unity's button
            // needs the press to start on it too.
            if (!Hit(position, text) || Event.current.type != EventType.MouseUp) return false;
            Event.current.Use();
            return true;
        }
        /// <summary>True while the mouse is held down inside the rect.</summary>
        public static bool RepeatButton(Rect position, string text) => Hit(position, text) && Mouse.current != null && Mouse.current.leftButton.isPressed;
        public static bool Toggle(Rect position, bool value, string text) => Button(position, text) ? !value : value;
    }

    public sealed class GUILayoutOption
    {
        internal readonly float? width, height;
        internal GUILayoutOption(float? width, float? height) { this.width = width; this.height = height; }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GUILayout.Next(width, height, null);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, options);
    }

    /// <summary>Automatic layout: a stack of groups, each placing its controls down (vertical) or across (horizontal).</summary>
    public static class GUILayout
    {
        sealed class Group { public Rect area; public bool horizontal; public Vector2 cursor; public float extent; }
        static readonly Stack<Group> s_Groups = new();
        const float Gap = 4f;

        internal static void BeginPass()
        {
            s_Groups.Clear();
            s_Groups.Push(new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) });
        }

        static Group Top => s_Groups.Count > 0 ? s_Groups.Peek() : new Group { area = new Rect(0f, 0f, Screen.width, Screen.height) };

        internal static Rect Next(float width, float height, GUILayoutOption[] options)
        {
            var g = Top;
            if (options != null)
                foreach (var o in options) { if (o.width.HasValue) width = o.width.Value; if (o.height.HasValue) height = o.height.Value; }
            // With no width given, a control fills the rest of a vertical group or takes 100
            // pixels across a horizontal one; Unity sizes it to its content.
            if (width <= 0f) width = g.horizontal ? 100f : g.area.width - g.cursor.x;
            var r = new Rect(g.area.x + g.cursor.x, g.area.y + g.cursor.y, width, height);
            if (g.horizontal) { g.cursor.x += width + Gap; g.extent = Mathf.Max(g.extent, height); }
            else { g.cursor.y += height + Gap; g.extent = Mathf.Max(g.extent, width); }
            return r;
        }

        static float Height(GUIStyle style) => (style ?? GUI.skin.label).LineHeight;

        public static GUILayoutOption Width(float width) => new GUILayoutOption(width, null);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(null, height);

        public static void Label(string text, params GUILayoutOption[] options) => Next(0f, Height(null), options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Next(0f, Height(style), options);
        public static void Space(float pixels) => Next(Top.horizontal ? pixels : 0f, Top.horizontal ? 0f : pixels, null);
        /// <summary>
        /// This does nothing here; Unity's flexible space takes up the free room in the group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Next(0f, Height(GUI.skin.button), options), text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.Toggle(Next(0f, Height(null), options), value, text);
        /// <summary>
        /// This returns the text unchanged, so typing never edits it; Unity's text field applies
        /// keyboard input.
        /// </summary>
        public static string TextField(string text, params GUILayoutOption[] options) { Next(0f, Height(null), options); return text; }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { Next(0f, Height(null), options); return text; }
        /// <summary>Buttons side by side; a click on one selects it.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            var row = Next(0f, Height(GUI.skin.button), options);
            float w = row.width / Mathf.Max(1, texts.Length);
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Button(new Rect(row.x + w * i, row.y, w, row.height), texts[i])) selected = i;
            return selected;
        }

        static void Begin(bool horizontal, Rect? area, GUILayoutOption[] options)
        {
            var outer = Top;
            Rect r = area ?? new Rect(outer.area.x + outer.cursor.x, outer.area.y + outer.cursor.y,
                                      outer.area.width - (outer.horizontal ? 0f : outer.cursor.x), outer.area.height - outer.cursor.y);
            if (options != null) foreach (var o in options) if (o.width.HasValue) r.width = o.width.Value;
            s_Groups.Push(new Group { area = r, horizontal = horizontal });
        }

        static void End(bool area)
        {
            if (s_Groups.Count <= 1) return;
            var g = s_Groups.Pop();
            if (area) return;
            float w = g.horizontal ? g.cursor.x : Mathf.Max(g.extent, 0f);
            float h = g.horizontal ? g.extent : g.cursor.y;
            var outer = Top;
            if (outer.horizontal) { outer.cursor.x += (g.area.width > 0 && !g.horizontal ? g.area.width : w) + Gap; outer.extent = Mathf.Max(outer.extent, h); }
            else { outer.cursor.y += h + Gap; outer.extent = Mathf.Max(outer.extent, w); }
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, null, options);
        public static void EndHorizontal() => End(false);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, null, options);
        public static void EndVertical() => End(false);
        public static void BeginArea(Rect screenRect) => Begin(false, screenRect, null);
        public static void EndArea() => End(true);
        /// <summary>
        /// This returns the position unchanged and scrolls nothing; Unity returns the position set
        /// by the scroll bars or a drag.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Begin(false, null, options); return scrollPosition; }
        public static void EndScrollView() => End(false);
    }
}
