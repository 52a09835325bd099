// Stand-in of Unity's object model for the Coastal Fishing mod: not the real engine.
// Objects, components, lifetime (destroyed objects compare equal to null), Instantiate's copy rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        internal bool m_destroyed;
        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_destroyed, bn = b is null || b.m_destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public override bool Equals(object o) => o is Object u ? this == u : o is null && m_destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static void Destroy(Object o) { if (o) Scene.PendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) => Scene.DestroyNow(o);
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // The root of the hierarchy is marked even when o sits lower down; Unity only honours
            // DontDestroyOnLoad on root objects and logs a warning otherwise.
            if (go != null) go.transform.root.gameObject.m_keep = true;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        /// <summary>
        /// The sort mode is ignored, so asking for InstanceID order changes nothing.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Scene.Objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.AllOf<T>()).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Cloner.Clone(original, parent, false, c => c.transform.SetPositionAndRotation(position, rotation));
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
            => Cloner.Clone(original, parent, instantiateInWorldSpace, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true, m_keep;
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform(this);
            m_components.Add(transform);
            Scene.Objects.Add(this);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was && !activeInHierarchy) Scene.Deactivated(this);
            else if (!was && activeInHierarchy) Scene.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>
        /// DisallowMultipleComponent is not checked, so a second component of such a type is added;
        /// Unity refuses it and logs an error.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Scene.WakeComponent(c);
            return c;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive type gets the same unit-cube bounds and a BoxCollider; Unity gives a
            // sphere a SphereCollider, a capsule a CapsuleCollider and a plane a MeshCollider,
            // each with its own mesh.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal IEnumerable<T> Own<T>() => m_components.Where(c => c && c is T).Cast<T>();
        internal IEnumerable<T> AllOf<T>() => Own<T>();
        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in transform.m_children.ToList())
                foreach (var g in child.gameObject.SelfAndDescendants()) yield return g;
        }

        public T GetComponent<T>() => Own<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Own<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            SelfAndDescendants().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Own<T>()).ToArray();
        /// <summary>
        /// Inactive parents are searched too; Unity's GetComponentInParent without includeInactive
        /// skips inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awake, m_started;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public new string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awake && gameObject.activeInHierarchy) Scene.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The coroutine starts even on an inactive object; Unity refuses and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Scene.Coroutines.Add(c);
            c.Step();
            return c;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    /// <summary>Instantiate: a fresh hierarchy; each component built new, its serialized fields copied.</summary>
    internal static class Cloner
    {
        public static T Clone<T>(T original, Transform parent, bool worldStays, Action<GameObject> place) where T : Object
        {
            // Other Objects, such as a ScriptableObject, throw here, while Unity's Instantiate
            // clones them.
            var srcGo = original as GameObject ?? (original as Component)?.gameObject
                        ?? throw new ArgumentException("Only GameObjects and components can be instantiated here.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(srcGo, map);
            copy.name = srcGo.name + "(Clone)";
            foreach (var pair in map.ToList())
                if (pair.Key is Component src && src is not Transform) CopyFields(src, (Component)pair.Value, map);
            if (parent != null) copy.transform.SetParent(parent, worldStays);
            place?.Invoke(copy);
            if (copy.activeInHierarchy) Scene.Wake(copy);
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        private static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, m_activeSelf = src.m_activeSelf };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_components)
            {
                if (c is Transform || !c) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.m_gameObject = go;
                if (c is Behaviour b) ((Behaviour)n).m_enabled = b.m_enabled;
                if (c is Collider col) ((Collider)n).enabled = col.enabled;
                go.m_components.Add(n);
                map[c] = n;
            }
            foreach (var child in src.transform.m_children)
                CopyTree(child.gameObject, map).transform.Attach(go.transform);
            return go;
        }

        internal static IEnumerable<FieldInfo> SerializedFields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)))
                        yield return f;
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(src.GetType())) f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static object CopyValue(object v, Dictionary<object, object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object u: return map.TryGetValue(u, out var m) ? m : u;
                case string: return v;
                case Array a when IsCopied(a.GetType().GetElementType()):
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList l when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>)
                                  && IsCopied(v.GetType().GetGenericArguments()[0]):
                    var list = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in l) list.Add(CopyValue(e, map));
                    return list;
                default:
                    var t = v.GetType();
                    if (t.IsClass && Serializable(t) && !t.IsArray && !typeof(Delegate).IsAssignableFrom(t))
                    {
                        // The map keeps a shared or cyclic serializable instance shared in the
                        // copy; Unity serializes such classes by value, so two fields that share
                        // one instance get separate copies.
                        if (map.TryGetValue(v, out var done)) return done;
                        var n = Activator.CreateInstance(t, true);
                        map[v] = n;
                        CopyFields(v, n, map);
                        return n;
                    }
                    // Values of types that are not serializable, such as a dictionary in a public
                    // field, are handed over as the same reference; Unity does not copy such
                    // fields, so the clone keeps what its own initializers set.
                    return v;
            }
        }

        private static bool Serializable(Type t) => (t.Attributes & TypeAttributes.Serializable) != 0;
        private static bool IsCopied(Type t) => typeof(Object).IsAssignableFrom(t) || (t.IsClass && Serializable(t) && t != typeof(string));
    }
}
