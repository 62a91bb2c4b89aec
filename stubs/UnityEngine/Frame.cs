// Stand-in for the Unity engine (UnityEngine): the player loop. The engine runs it by itself; here
// the host drives it, one frame per call.
//
// HOST API (static class UnityEngine.Frame):
//   Frame.Run()                 one frame with deltaTime = Time.fixedDeltaTime (one FixedUpdate step)
//   Frame.Run(float deltaTime)  one frame of the given length (FixedUpdate runs once per whole fixed step)
//   Frame.PressKey(KeyCode k)   / Frame.PressKey("F8")  the key is down (Input.GetKeyDown) during the next frame
//   Frame.ScreenText            the text that the last frame drew (GUI.Label/Box and the TMPro text
//                               of enabled components on active objects), one line per drawn text
//   Frame.Quit()                the game quits: OnApplicationQuit on every behaviour
//   Frame.DrawText(string)      adds a line to the screen of the frame being run (for other stand-ins' HUDs)
//
// Order of one frame: time advances; fixed steps (Start of new behaviours, FixedUpdate); Start of new
// behaviours; Update; coroutines (null, WaitForSeconds, custom yields, nested coroutines); LateUpdate;
// OnGUI (screen cleared first) and UI text; then pending Destroy.
// Messages are found by reflection on the concrete type and its bases (private ones included); an exception
// in one is logged through Debug.LogException and the frame goes on, as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class Frame
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();
        private static readonly List<(Object obj, double at)> s_destroyQueue = new();
        private static readonly HashSet<KeyCode> s_pendingKeys = new();
        internal static readonly HashSet<KeyCode> s_keysDown = new();
        private static StringBuilder s_screen = new();
        private static double s_fixedAccum;
        private static bool s_inFrame;

        /// <summary>The text drawn by the last frame (OnGUI and UI text), one line per drawn text.</summary>
        public static string ScreenText { get; private set; } = "";

        public static void PressKey(KeyCode key) { lock (s_pendingKeys) s_pendingKeys.Add(key); }
        public static bool PressKey(string keyName)
        {
            if (!Enum.TryParse(keyName, true, out KeyCode k)) return false;
            PressKey(k);
            return true;
        }

        /// <summary>Adds a line to the screen of the frame being drawn.</summary>
        public static void DrawText(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            s_screen.AppendLine(text);
        }

        public static void Run() => Run(Time.fixedDeltaTime);

        public static void Run(float deltaTime)
        {
            if (s_inFrame) return; // no nested frames
            s_inFrame = true;
            try
            {
                lock (s_pendingKeys) { s_keysDown.Clear(); s_keysDown.UnionWith(s_pendingKeys); s_pendingKeys.Clear(); }

                float dt = Math.Max(0f, deltaTime);
                Time.frameCount++;
                Time.unscaledDeltaTime = dt;
                Time.unscaledTimeAsDouble += dt;
                Time.deltaTime = dt;
                Time.timeAsDouble += Time.deltaTime;

                // fixed steps
                s_fixedAccum += Time.deltaTime;
                float step = Time.fixedDeltaTime;
                while (step > 0 && s_fixedAccum >= step - 1e-6)
                {
                    s_fixedAccum -= step;
                    Time.fixedTimeAsDouble += step;
                    Time.inFixedTimeStep = true;
                    try
                    {
                        StartNew();
                        ForEachBehaviour(b => Send(b, "FixedUpdate"));
                    }
                    finally { Time.inFixedTimeStep = false; }
                }

                StartNew();
                ForEachBehaviour(b => Send(b, "Update"));
                RunCoroutines();
                ForEachBehaviour(b => Send(b, "LateUpdate"));

                s_screen = new StringBuilder();
                GUI.BeginFrame();
                StartNew(); // a screen enabled by this frame's Update draws in this frame
                ForEachBehaviour(b => Send(b, "OnGUI"));
                DrawUIText();

                FlushDestroyQueue(false);
                ScreenText = s_screen.ToString();
                s_keysDown.Clear();
            }
            finally { s_inFrame = false; }
        }

        /// <summary>The game quits: OnApplicationQuit on every behaviour.</summary>
        public static void Quit()
        {
            if (Application.isQuitting) return;
            Application.isQuitting = true;
            foreach (GameObject go in GameObject.s_all.ToArray())
                foreach (Component c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb) Send(mb, "OnApplicationQuit");
        }

        // ---- internals used by the object model ----

        internal static void Wake(Component c)
        {
            GameObject go = c._gameObject;
            if (go == null || !go.activeInHierarchy || c._destroyed) return;
            if (!c._awoken) { c._awoken = true; Send(c, "Awake"); }
            if (c is Behaviour b && b._enabled && !b._enabledCalled && !b._destroyed && go.activeInHierarchy)
            {
                b._enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (!obj) return;
            s_destroyQueue.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));
        }

        /// <summary>Destroys now every object whose Destroy is due (all of them when <paramref name="all"/>).</summary>
        private static void FlushDestroyQueue(bool all)
        {
            var due = s_destroyQueue.Where(d => all || d.at <= Time.timeAsDouble + 1e-9).ToList();
            foreach (var d in due) s_destroyQueue.Remove(d);
            foreach (var d in due)
            {
                try { Object.DestroyNow(d.obj); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            var key = (type, name);
            lock (s_methods)
            {
                if (s_methods.TryGetValue(key, out MethodInfo m)) return m;
                m = null;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) break;
                }
                s_methods[key] = m;
                return m;
            }
        }

        /// <summary>Calls the parameterless message method if the type has one. Exceptions are logged.</summary>
        internal static void Send(Object target, string message)
        {
            MethodInfo m = FindMethod(target.GetType(), message);
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                if (r is System.Collections.IEnumerator e && target is MonoBehaviour mb && message == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException tie) { Debug.LogException(tie.InnerException ?? tie); }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                    if (c is MonoBehaviour mb && mb._enabled && mb._awoken && !mb._destroyed) list.Add(mb);
            }
            return list;
        }

        private static void StartNew()
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (!mb._started && mb.isActiveAndEnabled) { mb._started = true; Send(mb, "Start"); }
        }

        private static void ForEachBehaviour(Action<MonoBehaviour> call)
        {
            foreach (MonoBehaviour mb in LiveBehaviours())
                if (mb._started && mb.isActiveAndEnabled) call(mb);
        }

        private static void RunCoroutines()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go._components.ToArray())
                {
                    if (c is not MonoBehaviour mb || !mb || mb._coroutines.Count == 0) continue;
                    foreach (Coroutine co in mb._coroutines.ToArray())
                        if (!co.done && co.Ready()) co.Step();
                }
            }
        }

        private static void DrawUIText()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                foreach (Component c in go._components)
                {
                    if (c is TMPro.TMP_Text tmp && tmp.enabled) DrawText(tmp.text);
                }
            }
        }
    }
}
