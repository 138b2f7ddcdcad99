// Stand-in for the Unity engine's object model and frame loop (UnityEngine): named objects with
// instance ids, game objects with components, transforms, and a Simulation that steps the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;

        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object other ? this == other : (o == null && destroyed);
        public override int GetHashCode() => _id;

        /// <summary>
        /// Destroys at once and calls OnDestroy now; Unity defers destruction to the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
        }
        public static T[] FindObjectsOfType<T>() where T : Object
            => Simulation.Objects.Where(o => !o.destroyed && o.activeInHierarchy).SelectMany(o => o.GetComponentsInChildren<T>()).Distinct().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled here calls no OnEnable or OnDisable, unlike Unity, and SetActive below
        /// likewise sends neither.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public int layer { get; set; }
        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
            Simulation.Objects.Add(this);
        }

        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once, even on an inactive object; Unity calls Awake on an inactive object
        /// only once it is activated.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Simulation.Register(mb);
                Simulation.Invoke(mb, "Awake");
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components) if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(result, includeInactive);
            return result.ToArray();
        }

        private void Collect<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in _components) if (c is T t && !c.destroyed) result.Add(t);
            foreach (var child in transform.children.ToList()) child.gameObject.Collect(result, includeInactive);
        }

        public static GameObject Find(string name)
            => Simulation.Objects.FirstOrDefault(o => !o.destroyed && o.activeInHierarchy && o.name == name);

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb) Simulation.Invoke(mb, "OnDestroy");
            c.destroyed = true;
            _components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyTree();
            foreach (var c in _components.ToList())
                if (c is MonoBehaviour mb) Simulation.Invoke(mb, "OnDestroy");
            foreach (var c in _components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            Simulation.Objects.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform newParent)
        {
            Vector3 p = position; Quaternion r = rotation;
            _parent?.children.Remove(this);
            _parent = newParent;
            _parent?.children.Add(this);
            position = p; rotation = r;
        }

        public Vector3 position
        {
            // Ignores the parent's scale; Unity's world position includes it.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920×1080; Unity reports the actual screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>
    /// Only these keys exist, and their numbers differ from Unity's; any other key name fails to
    /// parse.
    /// </summary>
    public enum KeyCode { None, A, D, E, R, S, W, X, Space }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Set by the host (the example or a test): a key goes down or up.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && _held.Add(key)) _down.Add(key);
            if (!held) _held.Remove(key);
        }

        internal static void EndFrame() => _down.Clear();
        internal static void Reset() { _held.Clear(); _down.Clear(); }
    }

    /// <summary>The engine's frame loop, driven by the host.</summary>
    public static class Simulation
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> _pendingStart = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour mb) { _behaviours.Add(mb); _pendingStart.Add(mb); }

        /// <summary>Calls a message method (private or public, declared on the type or a base) as the engine does.</summary>
        internal static void Invoke(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, method)] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Console.Error.WriteLine($"[Engine] {type.Name}.{method}: {ex.InnerException}"); }
        }

        /// <summary>One frame: pending Start, FixedUpdate, physics, Update, LateUpdate, OnGUI, network events.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            _behaviours.RemoveAll(b => b.destroyed);
            foreach (var mb in _pendingStart.ToList())
            {
                if (mb.destroyed) { _pendingStart.Remove(mb); continue; }
                if (!mb.isActiveAndEnabled) continue;
                _pendingStart.Remove(mb);
                Invoke(mb, "Start");
            }
            Run("FixedUpdate");
            Physics.Simulate(dt);
            Run("Update");
            Run("LateUpdate");
            GUI.BeginFrame();
            Run("OnGUI");
            Photon.Pun.PhotonNetwork.NetworkingClient.Service();
            Input.EndFrame();
        }

        private static void Run(string method)
        {
            foreach (var mb in _behaviours.ToList())
                if (!mb.destroyed && mb.isActiveAndEnabled && !_pendingStart.Contains(mb)) Invoke(mb, method);
        }

        /// <summary>Destroys every object and clears engine state, for a fresh scene in tests.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.ToList()) if (go.transform.parent == null) Object.Destroy(go);
            Objects.Clear();
            _behaviours.Clear();
            _pendingStart.Clear();
            Input.Reset();
            Physics.Reset();
            GUI.BeginFrame();
            Time.time = 0f;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; }
    public enum LoadSceneMode { Single, Additive }

    /// <summary>
    /// LoadScene only raises sceneLoaded, at once; Unity finishes loading in a later frame and, in
    /// Single mode, first unloads the current scene's objects.
    /// </summary>
    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>Loads a level by name: raises sceneLoaded as the engine does once the level is in.</summary>
        public static void LoadScene(string name) => sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
    }
}
