// Stand-in for the Unity engine (UnityEngine): Time, Input/KeyCode, Debug (logging to standard
// output and Application.logMessageReceivedThreaded), Application, Screen, QualitySettings, the
// memory profiler, the scene manager and UnityAction/UnityEvent.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Game time; advanced by Frame.Run. Inside FixedUpdate, time/deltaTime are the fixed ones.</summary>
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_time, s_fixedTime;
        private static float s_deltaTime;
        internal static bool inFixedTimeStep;

        internal static double timeAsDouble { get => inFixedTimeStep ? s_fixedTime : s_time; set => s_time = value; }
        internal static double fixedTimeAsDouble { get => s_fixedTime; set => s_fixedTime = value; }
        internal static double unscaledTimeAsDouble { get; set; }
        public static float time => (float)timeAsDouble;
        public static float deltaTime { get => inFixedTimeStep ? fixedDeltaTime : s_deltaTime; internal set => s_deltaTime = value; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        /// <summary>Real seconds since start, never behind the simulated unscaled time.</summary>
        public static float realtimeSinceStartup => (float)Math.Max(s_clock.Elapsed.TotalSeconds, unscaledTimeAsDouble);
    }

    /// <summary>Keys pressed through Frame.PressKey are down during the next frame.</summary>
    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Frame.s_keysDown.Contains(key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316,
        SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    /// <summary>Writes to standard output and raises Application.logMessageReceivedThreaded.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", null);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", null);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().FullName + ": " + exception.Message, GameFrames(exception.StackTrace));

        // The stack without the reflection frames through which the frame loop calls messages.
        private static string GameFrames(string stack) => stack == null ? "" :
            string.Join("\n", stack.Split('\n').Where(l => !l.Contains(" System.Reflection.") && !l.Contains(" System.RuntimeMethodHandle.")));

        private static readonly object s_lock = new();

        private static void Write(LogType type, string message, string stackTrace)
        {
            stackTrace ??= type == LogType.Error ? new StackTrace(2, false).ToString() : "";
            string label = type switch { LogType.Log => "Info", LogType.Warning => "Warning", LogType.Exception => "Exception", _ => "Error" };
            lock (s_lock)
            {
                Console.Out.WriteLine($"[{label,-9}: Unity Log] {message}");
                if (type == LogType.Exception && stackTrace.Length > 0) Console.Out.WriteLine(stackTrace);
            }
            Application.Raise(message, stackTrace, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceivedThreaded;

        /// <summary>The game's version string (the host may set it).</summary>
        public static string version { get; set; } = "1.0.0";
        public static int targetFrameRate { get; set; } = -1;
        internal static bool isQuitting { get; set; }

        internal static void Raise(string condition, string stackTrace, LogType type)
        {
            // Handlers that throw are skipped, as the engine does (and would otherwise recurse).
            LogCallback cb = logMessageReceivedThreaded;
            if (cb == null) return;
            foreach (LogCallback h in cb.GetInvocationList())
                try { h(condition, stackTrace, type); } catch { }
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unlike Unity, where Screen.width and Screen.height are read-only and report the real
        /// window, here they are settable numbers that no window backs.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>Managed memory in use (nothing else is allocated by this engine).</summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Serializable: an instantiated copy gets its own event; runtime listeners are not copied.
    [Serializable] public abstract class UnityEventBase { }

    [Serializable] public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 a) { foreach (UnityAction<T0> c in _calls.ToArray()) c(a); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        internal int _handle;
        internal string _name;
        public bool Equals(Scene o) => _handle == o._handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => _handle;
        public override string ToString() => _name ?? "";
    }

    /// <summary>
    /// One active scene at a time. LoadScene(name) destroys every root object not marked
    /// DontDestroyOnLoad, makes the new scene active, then raises activeSceneChanged(old, new).
    /// Scenes have no content of their own: the game stand-in builds it.
    /// </summary>
    public static class SceneManager
    {
        private static int s_nextHandle = 1;
        private static readonly Dictionary<string, int> s_handles = new();
        private static Scene s_active;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Unity finishes LoadScene on the next frame. Here the old roots are destroyed and
        /// activeSceneChanged is raised before the call returns.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            if (!s_handles.TryGetValue(sceneName, out int h)) s_handles[sceneName] = h = s_nextHandle++;
            var next = new Scene { _handle = h, _name = sceneName };
            Scene prev = s_active;
            foreach (GameObject go in GameObject.s_all.ToArray())
                if (go && go.transform.parent == null && !go._dontDestroyOnLoad) Object.DestroyNow(go);
            s_active = next;
            try { activeSceneChanged?.Invoke(prev, next); } catch (Exception e) { Debug.LogException(e); }
        }
    }
}
