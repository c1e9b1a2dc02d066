// Stand-in for the Unity engine's object model: Object (names, destroy, instantiate, find, the
// "destroyed equals null" rule), GameObject with its components, Component, Behaviour,
// MonoBehaviour (messages driven by FrameLoop) and Transform (a real parent/child hierarchy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube exists, and it is 0 here, while Unity's PrimitiveType also has Sphere, Capsule,
    /// Cylinder, Plane and Quad, with Cube = 3, so casts from integers differ.
    /// </summary>
    public enum PrimitiveType { Cube }

    public partial class Object : Il2CppSystem.Object
    {
        static int s_nextId;
        int _id = ++s_nextId;
        string _name = "";
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destroys at the end of the current frame (as the engine does); t is ignored beyond that.</summary>
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            FrameLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets flag is ignored, so assets are destroyed anyway, and a
        /// Transform is removed like any other component; Unity refuses both and logs an error.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_destroyed = true; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which moves the root object into a scene that
        /// survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, null, null, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Clone(original, position, rotation, parent);

        static Object Clone(Object original, Vector3? pos, Quaternion? rot, Transform parent)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                // An original that is not a GameObject or component (such as a data asset) gets a
                // shallow member copy, so reference-type fields stay shared; Unity copies
                // serialized data into fresh instances instead.
                var copy = (Object)original.MemberwiseClone();
                copy.SetFreshId();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = go.CloneTree(map);
            clone.name = go.name + "(Clone)";
            foreach (var pair in map) pair.Value.RemapReferences(map);
            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, pos.HasValue);
            if (pos.HasValue) t.SetPositionAndRotation(pos.Value, rot.Value);
            else if (parent == null) t.SetPositionAndRotation(go.transform.position, go.transform.rotation);
            clone.AwakeTree();
            return original is GameObject ? clone : map[original];
        }
        void SetFreshId() { _id = ++s_nextId; }

        // Fields that point into the original tree are pointed at the matching clone, as the engine does.
        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType.Assembly == typeof(Object).Assembly) continue;
                    // Only fields typed as an Object or an array of Objects are remapped; Unity
                    // also remaps Objects held in serialized lists and nested serializable
                    // classes, which keep pointing at the original tree here.
                    if (typeof(Object).IsAssignableFrom(f.FieldType))
                    {
                        if (f.GetValue(this) is Object o && map.TryGetValue(o, out var m)) f.SetValue(this, m);
                    }
                    else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()) && f.GetValue(this) is Array arr
                        && f.DeclaringType.Assembly != typeof(Object).Assembly)
                    {
                        var copy = (Array)arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var m)) copy.SetValue(m, i);
                        f.SetValue(this, copy);
                    }
                }
        }
        internal Object ShallowCopy() { var c = (Object)MemberwiseClone(); c.SetFreshId(); return c; }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects.Find(typeof(T), false).Cast<T>().ToArray();
    }

    /// <summary>Every live GameObject of the stand-in world (the engine's loaded scene).</summary>
    public static partial class SceneObjects
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        public static IReadOnlyList<GameObject> GameObjects => All;

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            foreach (var go in All.ToArray())
            {
                if (!Object.IsAlive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (var c in go.m_components.ToArray())
                    if (Object.IsAlive(c) && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return c;
            }
        }

        /// <summary>Destroys every object at once (a fresh world for the next host or test).</summary>
        public static void Clear()
        {
            foreach (var go in All.ToArray()) if (Object.IsAlive(go) && go.transform.parent == null) go.DestroyNow();
            All.Clear();
            ClearAssets();
            FrameLoop.Reset();
        }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        bool _activeSelf = true;
        internal bool m_awoken;

        public GameObject(string name) { Init(name); }
        void Init(string n)
        {
            name = n;
            var t = new Transform();
            t.m_gameObject = this;
            m_components.Add(t);
            SceneObjects.All.Add(this);
            m_awoken = true;
        }

        public Transform transform => (Transform)m_components[0];
        /// <summary>
        /// Any integer is accepted, unlike Unity, which logs an error and keeps the old layer for
        /// values outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag, unlike Unity, which throws when a tag not defined in
        /// the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            // Reactivating an object whose components already ran Awake fires no OnEnable here,
            // because RunAwake returns at once for awoken components; Unity calls OnEnable on
            // every activation.
            if (!before && activeInHierarchy) AwakeTree();
            else if (before && !activeInHierarchy) DisableTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) c.RunAwake();
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => IsAlive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => IsAlive(c) && c.GetType().Name == type);
        public T[] GetComponents<T>() => m_components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            Collect(this, type, includeInactive, list);
            return list.ToArray();
        }
        static void Collect(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.GetComponents(type));
            foreach (Transform child in go.transform) Collect(child.gameObject, type, includeInactive, list);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>(false).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (var root in SceneObjects.All.Where(g => IsAlive(g) && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]))
                {
                    var t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return SceneObjects.All.FirstOrDefault(g => IsAlive(g) && g.activeInHierarchy && g.name == name);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }

        // The engine's Awake/OnEnable on activation; Start runs from FrameLoop before the next Update.
        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_components.ToArray()) if (IsAlive(c)) c.RunAwake();
            foreach (Transform child in transform.Children) child.gameObject.AwakeTree();
        }
        void DisableTree()
        {
            foreach (var c in m_components.OfType<MonoBehaviour>().ToArray()) if (c.m_awoken && c.enabled) c.Invoke("OnDisable");
            foreach (Transform child in transform.Children) if (child.gameObject.activeSelf) child.gameObject.DisableTree();
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { layer = layer, tag = tag };
            clone._activeSelf = _activeSelf;
            map[this] = clone;
            map[transform] = clone.transform;
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            foreach (var c in m_components.Skip(1))
            {
                if (!IsAlive(c)) continue;
                // MemberwiseClone copies every field, serialized or not, unlike Unity, which
                // copies only serialized fields and leaves the rest at their initializer values.
                var copy = (Component)c.ShallowCopy();
                copy.m_gameObject = clone;
                copy.ResetForClone();
                clone.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in transform.Children)
            {
                var cc = child.gameObject.CloneTree(map);
                cc.transform.SetParent(clone.transform, false);
            }
            return clone;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in m_components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null, false);
            transform.m_destroyed = true;
            m_destroyed = true;
            SceneObjects.All.Remove(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void RunAwake() { }
        internal virtual void ResetForClone() { }
        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            m_destroyed = true;
            m_gameObject?.m_components.Remove(this);
        }
    }

    public partial class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb.m_awoken && gameObject.activeInHierarchy) mb.Invoke(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Message(Type type, string name)
        {
            lock (s_messages)
            {
                if (s_messages.TryGetValue((type, name), out var m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return s_messages[(type, name)] = m;
            }
        }
        internal void Invoke(string message)
        {
            var m = Message(GetType(), message);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void RunAwake()
        {
            if (m_awoken) return;
            m_awoken = true;
            Invoke("Awake");
            if (enabled && IsAlive(this)) { Invoke("OnEnable"); FrameLoop.Register(this); }
            else FrameLoop.Register(this);
        }
        internal override void ResetForClone() { m_awoken = false; m_started = false; }
        /// <summary>
        /// A Start that returns IEnumerator is called, but its enumerator is discarded here, unlike
        /// Unity, which runs it as a coroutine.
        /// </summary>
        internal void RunStart() { if (m_started) return; m_started = true; Invoke("Start"); }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (m_awoken)
            {
                if (enabled && gameObject.activeInHierarchy) Invoke("OnDisable");
                Invoke("OnDestroy");
            }
            base.DestroyNow();
        }

        public Coroutine StartCoroutine(IEnumerator routine) => FrameLoop.StartCoroutine(this, routine);
    }

    public partial class Coroutine { internal IEnumerator m_routine; internal MonoBehaviour m_owner; internal float m_waitUntil; }
    public partial class YieldInstruction { }
    public partial class WaitForSeconds : YieldInstruction { internal float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }
}
