// Stand-in for the Unity engine (UnityEngine): the object model. Object, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject and the coroutine yields (Transform is in Transform.cs).
// A GameObject is a named list of components; its first component is always its Transform.
// Nothing is drawn. Messages (Awake, Start, Update, OnEnable, ...) are found by reflection on the
// concrete type (private methods included) and run by the frame loop in Frame.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects compare equal to null once destroyed, each game object keeps its components in a
    /// list whose head is its transform, and Instantiate copies a hierarchy by reflection over
    /// fields while pointing references into the copy. Awake, OnEnable, OnDisable and OnDestroy go
    /// out through Frame as activity changes.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>Base of every engine object. A destroyed object compares equal to null and is false.</summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref s_nextId);
        private string _name = "";
        internal bool _destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        /// <summary>True when the object exists and was not destroyed.</summary>
        public static implicit operator bool(Object o) => o is not null && !o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destruction ----
        /// <summary>Destroys at the end of the current frame (or after t seconds), as the engine does.</summary>
        public static void Destroy(Object obj, float t) => Frame.QueueDestroy(obj, t);
        public static void Destroy(Object obj) => Frame.QueueDestroy(obj, 0f);
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: go.DestroyGameObject(); break;
                // Destroying a Transform here destroys its whole game object, whereas Unity
                // refuses to destroy a transform component and only logs an error.
                case Transform tr: tr.gameObject.DestroyGameObject(); break; // a transform goes with its object
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: obj.OnDestroyObject(); obj._destroyed = true; break;
            }
        }

        internal virtual void OnDestroyObject()
        {
            if (this is ScriptableObject so) { Frame.Send(so, "OnDisable"); Frame.Send(so, "OnDestroy"); ScriptableObject.s_all.Remove(so); }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!target) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        // ---- finding ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().FirstOrDefault();

        internal static IEnumerable<Object> FindAll(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go._components.ToArray())
                    if (c && type.IsInstanceOfType(c)) yield return c;
            }
            foreach (ScriptableObject so in ScriptableObject.s_all.ToArray())
                if (so && type.IsInstanceOfType(so)) yield return so;
        }

        // ---- instantiation, as the engine does it: a new object of the same type is made (field
        // initializers run), then its serialized fields are copied: public fields and [SerializeField]
        // ones (not [NonSerialized]), plus the engine's own state for the engine's own components.
        // Arrays, lists and [Serializable] class values are copied, not shared. References to objects
        // inside the copied hierarchy are pointed at their copies. Properties are not serialized.
        // An active copy wakes (Awake, OnEnable) after it was placed and parented. ----
        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)CloneObject(original, t => { t.SetParent(parent, false); });
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)CloneObject(original, t => { t.position = position; t.rotation = rotation; });

        private static Object CloneObject(Object original, Action<Transform> place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneHierarchy(go, place);
            if (original is Component comp)
            {
                GameObject copy = CloneHierarchy(comp.gameObject, place);
                int i = comp.gameObject._components.IndexOf(comp);
                return copy._components[i];
            }
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            var map = new Dictionary<Object, Object> { [original] = clone };
            CopyFields(original, clone, map);
            clone.name = original.name + "(Clone)";
            clone.hideFlags = original.hideFlags;
            if (clone is ScriptableObject s) { ScriptableObject.s_all.Add(s); Frame.Send(s, "Awake"); Frame.Send(s, "OnEnable"); }
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject source, Action<Transform> place)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, null, map);
            copy.name = source.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component c) CopyFields(c, kv.Value, map);
            copy._transform._parent = null;
            place?.Invoke(copy._transform);
            copy.WakeTree();
            return copy;
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, noTransform: true);
            go._activeSelf = src._activeSelf;
            go.layer = src.layer; go.tag = src.tag; go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (Component c in src._components)
            {
                if (!c) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = go;
                if (cc is Transform t) go._transform = t;
                go._components.Add(cc);
                map[c] = cc;
            }
            if (parent) { go._transform._parent = parent; parent._children.Add(go._transform); }
            foreach (Transform child in src.transform._children.ToArray())
                CopyTree(child.gameObject, go._transform, map);
            return go;
        }

        // Engine bookkeeping that a copy never takes over.
        private static readonly HashSet<string> s_engineOnly = new() { "_id", "_name", "_destroyed", "_gameObject", "_awoken", "_started", "_enabledCalled", "_coroutines", "_parent", "_children", "_netId", "_dontDestroyOnLoad" };

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && t == typeof(Object) || s_engineOnly.Contains(f.Name)) continue;
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), true) || t.Assembly == engine;
                    if (!serialized || f.IsLiteral) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
                }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object n) ? n : o;
                case string _: return v;
                case Delegate _: return null; // delegates are not serialized
            }
            Type t = v.GetType();
            if (t.IsValueType || depth > 8) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(t);
                foreach (object e in (System.Collections.IList)v) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (t.IsSerializable && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                object copy = Activator.CreateInstance(t, true);
                CopyFields(v, copy, map);
                return copy;
            }
            // Any other reference value, such as a Dictionary or an instance of a class without
            // [Serializable], is shared with the original in this stub; Unity does not serialize
            // such fields, so in Unity the copy keeps the value its own field initializer gave.
            return v;
        }
    }

    /// <summary>A named list of components with a transform.</summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new();
        internal readonly List<Component> _components = new();
        internal Transform _transform;
        internal bool _activeSelf = true;
        internal bool _dontDestroyOnLoad;
        internal bool _sceneLoaded; // set by SceneManager for objects of the loaded scene

        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name) : this(name, noTransform: false) { }
        public GameObject(string name, params Type[] components) : this(name, noTransform: false)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, bool noTransform)
        {
            this.name = name;
            s_all.Add(this);
            if (!noTransform)
            {
                _transform = new Transform { _gameObject = this };
                _components.Add(_transform);
            }
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (_transform?._parent == null || _transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) WakeTree();
            else if (was && !now) SleepTree();
        }

        // Runs Awake (first time) and OnEnable for the active, enabled behaviours of this object and its children.
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in _components.ToArray()) Frame.Wake(c);
            foreach (Transform ch in _transform._children.ToArray()) ch.gameObject.WakeTree();
        }
        internal void SleepTree()
        {
            foreach (Component c in _components.ToArray())
            {
                if (c is Behaviour b && b._enabledCalled) { b._enabledCalled = false; Frame.Send(b, "OnDisable"); }
                if (c is MonoBehaviour mb) mb.StopAllCoroutines(); // an inactive object runs no coroutines
            }
            foreach (Transform ch in _transform._children.ToArray()) if (ch.gameObject._activeSelf) ch.gameObject.SleepTree();
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._gameObject = this;
            if (c is Transform t)
            {
                if (_transform != null && _transform.GetType() == componentType) return _transform; // one transform per object
                if (_transform != null)
                {   // a RectTransform takes the plain Transform's place
                    Transform old = _transform;
                    t._parent = old._parent; t._children = old._children;
                    foreach (Transform ch in t._children) ch._parent = t;
                    if (old._parent) old._parent._children[old._parent._children.IndexOf(old)] = t;
                    t._localPosition = old._localPosition; t._localRotation = old._localRotation; t._localScale = old._localScale;
                    _components[_components.IndexOf(old)] = t;
                    old._destroyed = true;
                    _transform = t;
                    return t;
                }
                _transform = t;
            }
            _components.Add(c);
            Frame.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (component is not Object o || o); }
        public T[] GetComponents<T>() => _components.Where(c => c && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectChildren(this, includeInactive, list);
            return list.ToArray();
        }
        private static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!go || (!includeInactive && !go.activeInHierarchy)) return;
            list.AddRange(go.GetComponents<T>());
            foreach (Transform ch in go._transform._children.ToArray()) CollectChildren(ch.gameObject, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            // Inactive ancestors are searched too in this stub, unlike Unity, whose parameterless
            // GetComponentInParent passes over components on inactive objects.
            for (Transform t = _transform; t; t = t._parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && (c is not Object o || o)) return c;
            }
            return default;
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Transform) return;
            if (c is Behaviour b && b._enabledCalled) { b._enabledCalled = false; Frame.Send(b, "OnDisable"); }
            if (c._awoken) Frame.Send(c, "OnDestroy");
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            c._destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyGameObject()
        {
            if (_destroyed) return;
            foreach (Transform ch in _transform._children.ToArray()) ch.gameObject.DestroyGameObject();
            if (activeInHierarchy)
                foreach (Component c in _components.ToArray())
                    if (c is Behaviour b && b._enabledCalled) { b._enabledCalled = false; Frame.Send(b, "OnDisable"); }
            foreach (Component c in _components.ToArray())
            {
                if (c._awoken && c is not Transform) Frame.Send(c, "OnDestroy");
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                c._destroyed = true;
            }
            _transform._parent?._children.Remove(_transform);
            _destroyed = true;
            s_all.Remove(this);
        }

    }

    /// <summary>Part of a game object.</summary>
    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken, _started, _enabledCalled;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?._transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    /// <summary>A component that can be switched on and off; only enabled ones get Update etc.</summary>
    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject == null || !_gameObject.activeInHierarchy) return;
                if (value) Frame.Wake(this);
                else if (_enabledCalled) { _enabledCalled = false; Frame.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled => this && _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    /// <summary>A script. Coroutines run in the frame loop (Frame.Run).</summary>
    public class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> _coroutines = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub starts the coroutine even when the object is inactive, whereas Unity logs
            // an error and starts nothing in that case.
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            var co = new Coroutine(this, routine);
            _coroutines.Add(co);
            co.Step(); // runs to the first yield now, as the engine does
            return co;
        }
        internal void StopAllCoroutines() { foreach (Coroutine c in _coroutines) c.done = true; _coroutines.Clear(); }
    }

    /// <summary>A data object that lives outside any game object.</summary>
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_all = new();
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            s_all.Add(so);
            Frame.Send(so, "Awake");
            Frame.Send(so, "OnEnable");
            return so;
        }
    }

    // ---- coroutines ----
    public class YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { public readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    /// <summary>A running coroutine: a stack of enumerators, stepped by the frame loop.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> _stack = new();
        internal bool done;
        internal object waitingOn;   // the current yield value
        internal double resumeAt;    // for WaitForSeconds
        internal int yieldedFrame;   // frame of the last yield: null/WaitForSeconds resume in a later frame

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _stack.Push(routine); }

        /// <summary>Advances until the next yield. Returns false when finished.</summary>
        internal void Step()
        {
            while (!done && _stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { _stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && y is not CustomYieldInstruction) { _stack.Push(nested); continue; }
                waitingOn = y;
                yieldedFrame = Time.frameCount;
                if (y is WaitForSeconds w) resumeAt = Time.timeAsDouble + w.seconds;
                return;
            }
            done = true;
            owner?._coroutines.Remove(this);
        }

        /// <summary>Whether the yield it waits on lets it go on (checked after Update, as the engine does).</summary>
        internal bool Ready()
        {
            if (Time.frameCount <= yieldedFrame) return false; // a yield waits at least until the next frame
            switch (waitingOn)
            {
                case WaitForSeconds _: return Time.timeAsDouble >= resumeAt;
                case CustomYieldInstruction c: return !c.keepWaiting;
                case Coroutine other: return other.done;
                default: return true;
            }
        }
    }
}
