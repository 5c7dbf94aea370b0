// Stand-in for the Unity player's frame loop, written for this project: EngineLoop.Boot runs the
// [RuntimeInitializeOnLoadMethod] hooks, and each EngineLoop.Frame() call runs one frame (fixed
// steps, Start, Update, coroutines, LateUpdate, OnGUI, then pending Destroy calls).
// Time advances by a simulated frame length, so a run does not wait for the wall clock.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        static readonly List<Behaviour> s_Behaviours = new();
        static readonly List<(Object obj, float at)> s_Destroys = new();
        static bool s_Dirty;
        static float s_FixedAccumulator;

        /// <summary>Unscaled seconds one frame takes.</summary>
        const float FrameSeconds = 1f / 60f;
        /// <summary>Run after the FixedUpdate messages of each fixed step (the physics stand-in integrates here).</summary>
        public static event Action FixedStep;
        /// <summary>Run once per frame after LateUpdate, before OnGUI (UI event stand-ins hook here).</summary>
        public static event Action EndOfFrame;

        internal static void Register(Behaviour b) { s_Behaviours.Add(b); s_Dirty = true; }
        internal static void QueueDestroy(Object obj, float at) => s_Destroys.Add((obj, at));

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] hooks of the loaded assemblies, registration ones first.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            var hooks = new List<(int order, MethodInfo method)>();
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } attr)
                            hooks.Add(((int)attr.loadType, m));
            foreach (var (_, m) in hooks.OrderBy(h => h.order)) m.Invoke(null, null);
        }

        static int OrderOf(Behaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;

        static Behaviour[] Live()
        {
            s_Behaviours.RemoveAll(b => b.m_Destroyed);
            if (s_Dirty)
            {
                var sorted = s_Behaviours.Select((b, i) => (b, i)).OrderBy(p => OrderOf(p.b)).ThenBy(p => p.i).Select(p => p.b).ToList();
                s_Behaviours.Clear();
                s_Behaviours.AddRange(sorted);
                s_Dirty = false;
            }
            return s_Behaviours.ToArray();
        }

        static void SendAll(string message)
        {
            foreach (var b in Live())
                if (b.isActiveAndEnabled && b.m_Started) b.Send(message);
        }

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            s_FixedAccumulator += Time.deltaTime;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                // FixedUpdate runs here while Time.deltaTime still holds the frame's scaled delta;
                // Unity reports fixedDeltaTime as deltaTime inside FixedUpdate.
                SendAll("FixedUpdate");
                FixedStep?.Invoke();
            }
            // Start runs only after this frame's fixed steps, and SendAll skips behaviours that
            // have not started, so a new behaviour misses FixedUpdate in its first frame; Unity
            // calls Start before the first FixedUpdate.
            foreach (var b in Live())
                if (!b.m_Started && b.isActiveAndEnabled) { b.m_Started = true; b.Send("Start"); }
            SendAll("Update");
            foreach (var b in Live())
                if (b is MonoBehaviour mb && b.gameObject.activeInHierarchy && !b.m_Destroyed) mb.RunCoroutines();
            SendAll("LateUpdate");
            EndOfFrame?.Invoke();
            foreach (var b in Live())
                if (b.isActiveAndEnabled && b.m_Started && b.HasMessage("OnGUI")) GUIPass?.Invoke(b);
            var due = s_Destroys.Where(d => d.at <= Time.time).ToList();
            s_Destroys.RemoveAll(due.Contains);
            foreach (var (obj, _) in due) if (obj) obj.DestroyNow();
        }

        /// <summary>Runs OnGUI of one behaviour (the IMGUI stand-in hooks here).</summary>
        public static Action<Behaviour> GUIPass = GUI.Pass;

        /// <summary>Runs frames until Application.Quit or the frame limit; returns the exit code.</summary>
        public static int Run(int maxFrames = int.MaxValue)
        {
            for (int i = 0; i < maxFrames && !Application.m_Quit; i++) Frame();
            return Application.m_ExitCode;
        }

        /// <summary>Destroys every object and resets the clocks, for a fresh scene in the same process.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.s_All.ToArray()) if (go) go.DestroyNow();
            s_Behaviours.Clear();
            s_Destroys.Clear();
            s_FixedAccumulator = 0f;
            Time.ResetClock();
            Application.m_Quit = false;
            Application.m_ExitCode = 0;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// This follows the simulated unscaled clock rather than the wall clock that Unity's
        /// realtimeSinceStartup reads.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            deltaTime = seconds * timeScale;
            time += deltaTime;
            frameCount++;
        }

        internal static void ResetClock() { time = unscaledTime = deltaTime = unscaledDeltaTime = 0f; frameCount = 0; timeScale = 1f; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is ignored here; Unity uses it to link the console entry to that
        /// object.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }

        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Out.WriteLine(type == LogType.Log ? text : $"{type}: {text}");
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

    public static class Application
    {
        internal static bool m_Quit;
        internal static int m_ExitCode;

        public static bool isPlaying => true;
        /// <summary>
        /// This is always LinuxPlayer, whatever the host; Unity reports the platform that is
        /// actually running.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>Empty unless set: the project is not linked to a cloud project here.</summary>
        public static string cloudProjectId { get; set; } = "";
        public static void Quit() => Quit(0);
        /// <summary>
        /// This only sets the flag that stops Run and records the code; Unity's Quit ends the
        /// player process.
        /// </summary>
        public static void Quit(int exitCode) { m_Quit = true; m_ExitCode = exitCode; }
    }

    public static class Screen
    {
        /// <summary>
        /// These can be set here and start at 1920 by 1080; in Unity width and height are read-only
        /// and give the real screen size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
}
