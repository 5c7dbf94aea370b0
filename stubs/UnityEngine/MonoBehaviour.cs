// Stand-in for UnityEngine.Behaviour and MonoBehaviour, written for this project: enabled state,
// the messages (Awake and OnEnable when added or activated, Start before the first Update,
// OnDisable, OnDestroy) found by name as Unity finds them, and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awoken, m_Started, m_OnEnabled;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject == null || !gameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && gameObject != null && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (m_Destroyed) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                EngineLoop.Register(this);
                Send("Awake");
            }
            if (m_Enabled && !m_OnEnabled && !m_Destroyed && gameObject.activeInHierarchy)
            {
                m_OnEnabled = true;
                Send("OnEnable");
            }
        }

        internal void Deactivate()
        {
            if (!m_OnEnabled) return;
            m_OnEnabled = false;
            if (this is MonoBehaviour mb && !gameObject.activeInHierarchy) mb.StopAllCoroutines();
            Send("OnDisable");
        }

        internal override void DestroyNow(bool wasActive)
        {
            if (m_Destroyed) return;
            if (m_OnEnabled) { m_OnEnabled = false; Send("OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (m_Awoken) Send("OnDestroy");
            base.DestroyNow(wasActive);
        }

        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (s_Methods.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_Methods[(type, message)] = m;
        }

        internal bool HasMessage(string message) => FindMessage(GetType(), message) != null;

        internal void Send(string message)
        {
            var m = FindMessage(GetType(), message);
            if (m == null) return;
            try
            {
                var result = m.Invoke(this, null);
                // Any message that returns an IEnumerator is run as a coroutine here, whereas
                // Unity allows this for Start but rejects an Awake coroutine with an error.
                if (result is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new();

        /// <summary>
        /// No check is made that the object is active. Unity refuses to start a coroutine on an
        /// inactive GameObject and logs an error, while here it starts and runs its first step at
        /// once.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            m_Coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>
        /// This is internal here, whereas Unity's MonoBehaviour.StopAllCoroutines is public.
        /// </summary>
        internal void StopAllCoroutines() { foreach (var c in m_Coroutines) c.m_Done = true; m_Coroutines.Clear(); }

        internal void RunCoroutines()
        {
            foreach (var c in m_Coroutines.ToArray())
                if (!c.m_Done) c.Step();
            m_Coroutines.RemoveAll(c => c.m_Done);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new();
        object m_Wait;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        bool Waiting()
        {
            switch (m_Wait)
            {
                case WaitForSeconds w: return Time.time < w.m_Until;
                case CustomYieldInstruction c: return c.keepWaiting;
                case Coroutine other: return !other.m_Done;
                default: return false;
            }
        }

        internal void Step()
        {
            if (Waiting()) return;
            m_Wait = null;
            while (m_Stack.Count > 0)
            {
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(); return; }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case CustomYieldInstruction c: m_Wait = c; if (!c.keepWaiting) { m_Wait = null; } break;
                    case IEnumerator nested: m_Stack.Push(nested); continue;
                    case WaitForSeconds w: w.m_Until = Time.time + w.m_Seconds; m_Wait = w; break;
                    case Coroutine other: m_Wait = other; break;
                }
                if (!Waiting()) m_Wait = null;
                return;
            }
            Finish();
        }

        void Finish() { m_Done = true; m_Owner.m_Coroutines.Remove(this); }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        internal float m_Until;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0f) m_Until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < m_Until) return true;
                m_Until = -1f;
                return false;
            }
        }
        public override void Reset() => m_Until = -1f;
    }
}
