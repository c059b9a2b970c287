// Stand-in for UnityEngine's object model (host library not served here): Object with Unity's null semantics
// (a destroyed object compares equal to null), GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject,
// AddComponent/GetComponent, active state, Destroy and Instantiate as a deep copy of the hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        static int _ids;
        [NonSerialized] internal int id = ++_ids;
        [NonSerialized] internal bool dead;
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }

        public static implicit operator bool(Object o) => !(o is null) && !o.dead;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.dead;
            if (b is null) return a.dead;
            // Two distinct objects that are both destroyed compare unequal here, because dead is
            // only checked against a null side; Unity's comparison treats both sides as null and
            // calls them equal.
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && dead;
        public override int GetHashCode() => id;
        public override string ToString() => $"{name} ({GetType().FullName})";

        // Stand-in hooks: while BuildingPrefabs is set, new GameObject() makes prefab objects (no lifecycle, no
        // Engine.Created). CloneAsPrefab deep-copies a hierarchy into a prefab.
        internal static bool BuildingPrefabs;
        internal static GameObject CloneAsPrefab(GameObject original, string name) => Cloner.Clone(original, true, name, null);

        public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.Doom(obj, t); }
        public static void DestroyImmediate(Object obj) => Engine.Kill(obj);

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Copy(original, (position, rotation));

        // A GameObject (or a component's GameObject) is deep-copied into the scene.
        static T Copy<T>(T original, (Vector3, Quaternion)? pose) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // An original that is neither a Component nor a GameObject, such as a
            // ScriptableObject, fails this cast with InvalidCastException, whereas Unity's
            // Instantiate clones such an object.
            GameObject src = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>(RefEq.I);
            Cloner.Clone(src, false, src.name + "(Clone)", map, pose);
            return (T)map[original];
        }
        internal void NewId() => id = ++_ids;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls Awake and OnEnable on
        /// the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool prefab;
        [NonSerialized] internal Transform tr;
        internal bool active = true;
        public int layer;

        public GameObject(string name) : this(name, BuildingPrefabs, true) { if (!prefab) Engine.OnCreated(this); }
        internal GameObject(string name, bool prefab, bool withTransform)
        {
            this.name = name;
            this.prefab = prefab;
            if (withTransform) comps.Add(tr = new Transform { go = this });
        }

        public Transform transform => tr;
        public bool activeInHierarchy => active && (tr.p is null || tr.p.go.activeInHierarchy);
        // Behaviours that never woke (added while inactive) get Awake when their object becomes active.
        public void SetActive(bool value)
        {
            active = value;
            // Switching an object off never reaches the engine here, since activeInHierarchy is
            // then false, so no OnDisable is sent; Unity sends OnDisable to the enabled behaviours
            // of the objects it deactivates.
            if (!prefab && activeInHierarchy) Engine.Activate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(ParticleSystem) && !GetComponent<ParticleSystemRenderer>()) AddComponent<ParticleSystemRenderer>();
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            comps.Add(c);
            if (c is Collider col) Physics.all.Add(col);
            if (c is MonoBehaviour mb && !prefab && activeInHierarchy) Engine.Wake(mb);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps) if (c is T t && !c.dead) return t;
            return default;
        }
        public T[] GetComponents<T>() => comps.Where(c => !c.dead).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Gather(l, includeInactive, true);
            return l.Count > 0 ? l[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Gather(l, includeInactive, false);
            return l.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; !(t is null); t = t.p)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        void Gather<T>(List<T> into, bool inactive, bool first)
        {
            if (!inactive && !activeInHierarchy) return;
            foreach (var c in comps)
                if (c is T t && !c.dead) { into.Add(t); if (first) return; }
            foreach (var ch in tr.kids)
            {
                ch.go.Gather(into, inactive, first);
                if (first && into.Count > 0) return;
            }
        }
        // This object and every descendant, parents before children.
        internal void Tree(List<GameObject> into)
        {
            into.Add(this);
            foreach (var ch in tr.kids) ch.go.Tree(into);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public override string name { get => go?.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so setting it runs no OnEnable or OnDisable, unlike Unity's enabled
        /// property, which sends them.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
    }

    // Only named as a field type (CharacterDirection.modelAnimator); nothing animates through it here.
    public class Animator : Behaviour { }

    sealed class RefEq : IEqualityComparer<object>
    {
        public static readonly RefEq I = new RefEq();
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }

    // Deep copy of a hierarchy. Every component is copied field by field (all instance fields of its class chain,
    // except the stand-in's own [NonSerialized] bookkeeping); references into the copied hierarchy are remapped,
    // also inside arrays, collections, structs and plain objects (copied too, so copies share no mutable state with
    // the original); references outside (assets, prefabs, ScriptableObjects) are kept.
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> refs = new Dictionary<Type, bool>();

        internal static GameObject Clone(GameObject src, bool prefab, string name, Dictionary<object, object> map,
                                         (Vector3, Quaternion)? pose = null)
        {
            map ??= new Dictionary<object, object>(RefEq.I);
            var gos = new List<GameObject>();
            src.Tree(gos);
            foreach (var g in gos)
            {
                var c = new GameObject(g.name, prefab, false) { layer = g.layer, active = g.active };
                map[g] = c;
                foreach (var k in g.comps)
                {
                    if (k.dead) continue;
                    var n = (Component)FormatterServices.GetUninitializedObject(k.GetType());
                    n.NewId();
                    n.go = c;
                    c.comps.Add(n);
                    map[k] = n;
                }
                c.tr = (Transform)map[g.tr];
            }
            foreach (var g in gos)
                foreach (var k in g.comps)
                    if (!k.dead) CopyFields(k, map[k], map);
            foreach (var g in gos)
            {
                var t = (Transform)map[g.tr];
                t.kids = g.tr.kids.Select(k => (Transform)map[k]).ToList();
                foreach (var k in t.kids) k.p = t;
            }
            var root = (GameObject)map[src];
            root.name = name;
            if (pose.HasValue) root.tr.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            foreach (var g in gos)
                foreach (var k in ((GameObject)map[g]).comps)
                    if (k is Collider col) Physics.all.Add(col);
            if (!prefab)
            {
                foreach (var g in gos) Engine.OnCreated((GameObject)map[g]);
                if (root.activeInHierarchy) Engine.Activate(root);
            }
            return root;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (fields.TryGetValue(type, out var f)) return f;
            var l = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!(fi.IsNotSerialized && t.Namespace == "UnityEngine")) l.Add(fi);
            return fields[type] = l.ToArray();
        }

        static bool HasRefs(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return false;
            if (!t.IsValueType) return true;
            if (refs.TryGetValue(t, out var r)) return r;
            refs[t] = false;
            return refs[t] = Fields(t).Any(f => HasRefs(f.FieldType));
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, Copy(f.GetValue(from), map));
        }

        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v is null) return null;
            if (v is Object u) return map.TryGetValue(u, out var m) ? m : u;
            var t = v.GetType();
            if (!HasRefs(t) || v is string || v is Delegate || v is MemberInfo) return v;
            if (t.IsValueType)
            {
                CopyFields(v, v, map); // v is a boxed copy already
                return v;
            }
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array a)
            {
                if (a.Rank != 1) return v;
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = n;
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map), i);
                return n;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System"))
            {
                // Library collections are rebuilt through their own API; other library objects are shared.
                try
                {
                    var args = t.IsGenericType ? t.GetGenericArguments() : Type.EmptyTypes;
                    if (v is IDictionary d)
                    {
                        var n = (IDictionary)Activator.CreateInstance(t);
                        map[v] = n;
                        foreach (DictionaryEntry e in d) n.Add(Copy(e.Key, map), Copy(e.Value, map));
                        return n;
                    }
                    var add = args.Length == 1 && v is IEnumerable ? t.GetMethod("Add", args) : null;
                    if (add == null) return v;
                    var c = Activator.CreateInstance(t);
                    map[v] = c;
                    foreach (var e in (IEnumerable)v) add.Invoke(c, new[] { Copy(e, map) });
                    return c;
                }
                catch (MissingMethodException) { return v; }
            }
            var o = FormatterServices.GetUninitializedObject(t);
            map[v] = o;
            CopyFields(v, o, map);
            return o;
        }
    }
}
