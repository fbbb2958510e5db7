// Stand-in for the Unity engine (UnityEngine): objects with instance ids and Unity's "destroyed equals
// null" rule, game objects with their components, behaviours with activation messages, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        string _name = "";
        internal bool _destroyed;

        // A component's name is its game object's name.
        internal virtual Object NameHolder => this;
        public string name { get => NameHolder._name; set => NameHolder._name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => !(o is null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => ReferenceEquals(this, other) || (other is null && _destroyed);
        public override int GetHashCode() => _id;

        // Done at the end of the frame (Engine.Frame).
        public static void Destroy(Object obj) { if (Alive(obj)) Engine.DestroyLater(obj); }
        // Scenes never unload objects here, so every object already survives scene loads.
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// Only the components of game objects are searched, so asking for GameObject or for a
        /// ScriptableObject type always gives an empty array here, unlike Unity, which returns
        /// those objects too.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object =>
            GameObject.All.ToArray().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        bool _active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(components.FirstOrDefault(typeof(Transform).IsAssignableFrom) ?? typeof(Transform));
            transform._go = this;
            Components.Add(transform);
            All.Add(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform._parent is null || transform._parent._go.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Engine.Activate(this, !was);
        }
        /// <summary>
        /// Any string is compared as it is here, while Unity reports an error when the tag is not
        /// defined in the project.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;
        public static GameObject Find(string name) => All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // Adding a RectTransform turns the object's Transform into one, as in Unity.
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.Become(new RectTransform());
                return transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            Components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }
        internal void SetTransform(Transform t) { Components[Components.IndexOf(transform)] = t; transform = t; t._go = this; }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject g, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            list.AddRange(g.Components.OfType<T>());
            foreach (var child in g.transform._children) Collect(child._go, list, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; !(t is null); t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                    foreach (var c in t._go.Components.OfType<T>()) return c;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject _go;
        internal override Object NameHolder => (Object)_go ?? this;
        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public string tag { get => _go.tag; set => _go.tag = value; }
        public bool CompareTag(string tag) => _go.CompareTag(tag);
        public T GetComponent<T>() => _go.GetComponent<T>();
        public Component GetComponent(Type type) => _go.GetComponent(type);
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        // Switching a script on an active object sends OnEnable / OnDisable.
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour b && b._awake && !_destroyed && _go.activeInHierarchy) Engine.Send(b, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awake, _started;
        internal readonly List<Coroutine> _coroutines = new List<Coroutine>();

        // Runs up to the first yield at once, like Unity.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!_go.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(routine);
            _coroutines.Add(c);
            c.Step();
            if (c.Done) _coroutines.Remove(c);
            return c;
        }
        public void StopAllCoroutines() => _coroutines.Clear();
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        double _until;
        int _frame;
        internal Coroutine(IEnumerator routine) => _stack.Push(routine);
        internal bool Done => _stack.Count == 0;
        internal bool Ready => _frame < Engine.FrameCount && Time.realtimeSinceStartupAsDouble >= _until;

        // null (or any other value) waits for the next frame, WaitForSecondsRealtime for real seconds;
        // a yielded IEnumerator runs nested.
        internal void Step()
        {
            _frame = Engine.FrameCount;
            _until = 0;
            try
            {
                while (_stack.Count > 0)
                {
                    var top = _stack.Peek();
                    if (!top.MoveNext()) { _stack.Pop(); continue; }
                    if (top.Current is WaitForSecondsRealtime w) { _until = Time.realtimeSinceStartupAsDouble + w.waitTime; return; }
                    if (top.Current is IEnumerator nested) { _stack.Push(nested); continue; }
                    // Any other yielded value waits exactly one frame, including a Coroutine
                    // returned by StartCoroutine, because it is not an IEnumerator; Unity instead
                    // waits until that coroutine has finished.
                    return;
                }
            }
            catch (Exception e)
            {
                _stack.Clear();
                Debug.LogException(e);
            }
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
    }
}
