// Stand-in for the Unity engine (UnityEngine core: Object, GameObject, components, Transform, RectTransform,
// behaviours, Instantiate): plain objects that let the project's code run; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class Object
    {
        /// <summary>
        /// Only marks the object. Members of a destroyed object keep working here, where Unity
        /// throws MissingReferenceException from most of them.
        /// </summary>
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string _name = "";
        public virtual string name { get => _name; set => _name = value ?? ""; }
        /// <summary>
        /// Uses the short type name, so a GameObject prints as "name (GameObject)". Unity uses the
        /// full name, "name (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o is null && !this);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        // A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;

        public static void Destroy(Object o) { if (o) Engine.DestroyLater(o); }
        public static void DestroyImmediate(Object o) { if (o) Engine.DestroyNow(o); }
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, true);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);
    }

    /// <summary>
    /// Finds only GameObjects and components reachable from the root transforms. Unity's
    /// FindObjectsOfTypeAll also returns loaded assets and prefabs that are not in a scene.
    /// </summary>
    public static class Resources
    {
        // Every live GameObject and component, inactive ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Engine.AllObjects().SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true;
        [NonSerialized] internal Transform tr;
        public int layer;

        public GameObject(string name = "New Game Object", params Type[] components) : this(name, components.Contains(typeof(RectTransform)))
        {
            Engine.roots.Add(tr);
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            tr = (Transform)Component.Create(this, rect ? typeof(RectTransform) : typeof(Transform));
        }

        public Transform transform => tr;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (tr.par is null || tr.par.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Engine.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return tr;
            var c = Component.Create(this, type);
            if (c is Behaviour b && activeInHierarchy) Engine.Sync(b);
            return c;
        }
        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = tr; t is not null; t = t.par)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }
        // This object and its descendants, parents first (skipping inactive ones unless asked).
        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                if (g.destroyed || (!includeInactive && !g.active)) continue;
                yield return g;
                for (int i = g.tr.children.Count - 1; i >= 0; i--) stack.Push(g.tr.children[i].gameObject);
            }
        }
    }

    public class Component : Object
    {
        [ThreadStatic] static GameObject pending;
        [NonSerialized] readonly GameObject go;
        protected Component() { go = pending; pending = null; }
        // Runs the component's constructor (so field initializers run) with its owner already known.
        internal static Component Create(GameObject owner, Type type)
        {
            pending = owner;
            try { var c = (Component)Activator.CreateInstance(type, true); owner.components.Add(c); return c; }
            finally { pending = null; }
        }
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        [NonSerialized] internal bool awoken, on, started;
        public bool enabled { get => _enabled; set { if (_enabled != value) { _enabled = value; Engine.Sync(this); } } }
        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal int frame;
        internal Coroutine waitFor;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!"); return null; }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            Engine.coroutines.Add(c);
            Engine.Advance(c);
            return c;
        }
        public void StopCoroutine(Coroutine c) { if (c != null) c.done = true; }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform par;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        public Vector3 localScale = Vector3.one;
        /// <summary>
        /// Only stored and copied here. SetParent does not change it to keep the world rotation, as
        /// Unity does when worldPositionStays is true.
        /// </summary>
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent { get => par; set => SetParent(value, true); }
        public Transform root => par is null ? this : par.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        List<Transform> Siblings => par is null ? Engine.roots : par.children;
        public int GetSiblingIndex() => Siblings.IndexOf(this);
        public void SetSiblingIndex(int i) { var s = Siblings; s.Remove(this); s.Insert(Math.Clamp(i, 0, s.Count), this); }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform p) => this == p || (par is not null && par.IsChildOf(p));
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (ReferenceEquals(p, par)) return;
            if (p is not null && p.IsChildOf(this)) throw new InvalidOperationException("Cannot parent a transform to its own child.");
            Vector3 wp = position, ls = lossyScale;
            Siblings.Remove(this);
            par = p;
            Siblings.Add(this);
            if (worldPositionStays) { localScale = Div(ls, p is null ? Vector3.one : p.lossyScale); position = wp; }
            Engine.Sync(gameObject);
        }
        internal static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

        // Positions without rotation: world = parent's world + local * parent's lossy scale.
        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Vector3 lossyScale => par is null ? localScale : Vector3.Scale(par.lossyScale, localScale);
        public Vector3 position
        {
            get => par is null ? localPosition : par.TransformPoint(localPosition);
            set => localPosition = par is null ? value : par.InverseTransformPoint(value);
        }
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(p, lossyScale);
        public Vector3 InverseTransformPoint(Vector3 w) => Div(w - position, lossyScale);
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100, 100), anchoredPosition;

        // Without a RectTransform parent the parent rect is empty, so rect = sizeDelta around the pivot.
        Rect ParentRect => par is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(anchorMax - anchorMin, ParentRect.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorRef { get { var pr = ParentRect; return pr.position + Vector2.Scale(anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot), pr.size); } }
        public override Vector3 localPosition
        {
            get { var r = AnchorRef + anchoredPosition; return new Vector3(r.x, r.y, lp.z); }
            set { anchoredPosition = (Vector2)value - AnchorRef; lp.z = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size - (anchorMax.x - anchorMin.x) * ParentRect.width;
            else sizeDelta.y = size - (anchorMax.y - anchorMin.y) * ParentRect.height;
        }
        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    // Copies a hierarchy as Instantiate does (see DESIGN.md "Unity").
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var src = original as GameObject ?? (original as Component)?.gameObject ?? throw new ArgumentException("Cannot instantiate " + original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var root = Make(src, map, pairs);
            root.name = src.name + "(Clone)";
            foreach (var (s, d) in pairs)
            {
                if (s is Transform st)
                {
                    var dt = (Transform)d;
                    dt.lp = st.lp; dt.localScale = st.localScale; dt.localRotation = st.localRotation;
                    if (s is RectTransform sr && d is RectTransform dr)
                        (dr.anchorMin, dr.anchorMax, dr.pivot, dr.sizeDelta, dr.anchoredPosition) = (sr.anchorMin, sr.anchorMax, sr.pivot, sr.sizeDelta, sr.anchoredPosition);
                    continue;
                }
                // Copies every instance field not marked [NonSerialized], including private fields
                // without [SerializeField] and delegate fields. Unity copies only serialized
                // fields, so in a Unity clone those other fields hold their initializer values
                // instead of the original's.
                for (var t = s.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(Fields))
                        if (!f.IsNotSerialized && !f.IsInitOnly) f.SetValue(d, Copy(f.GetValue(s), map));
            }
            Vector3 wp = src.tr.position, ls = src.tr.lossyScale;
            if (parent) { root.tr.par = parent; parent.children.Add(root.tr); } else Engine.roots.Add(root.tr);
            if (worldPositionStays) { root.tr.localScale = Transform.Div(ls, parent ? parent.lossyScale : Vector3.one); root.tr.position = wp; }
            Engine.Sync(root);
            return (Object)map[original];
        }

        static GameObject Make(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var g = new GameObject(src.name, src.tr is RectTransform) { layer = src.layer, active = src.active };
            map[src] = g; map[src.tr] = g.tr; pairs.Add((src.tr, g.tr));
            foreach (var c in src.components)
                if (c is not Transform && !c.destroyed) { var d = Component.Create(g, c.GetType()); map[c] = d; pairs.Add((c, d)); }
            foreach (var ch in src.tr.children)
                if (!ch.destroyed) { var cg = Make(ch.gameObject, map, pairs); cg.tr.par = g.tr; g.tr.children.Add(cg.tr); }
            return g;
        }

        // Objects inside the copy map to their copies; events, lists, arrays and [Serializable] plain
        // classes/structs are copied deeply; anything else is kept as is.
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v is null || v is string || v is Delegate) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Events.UnityEventBase e) { var ne = (Events.UnityEventBase)Activator.CreateInstance(t, true); ne.CopyFrom(e, map); return ne; }
            if (v is Array a)
            {
                var na = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = na;
                for (int i = 0; i < a.Length; i++) na.SetValue(Copy(a.GetValue(i), map), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                foreach (var x in (IList)v) nl.Add(Copy(x, map));
                return nl;
            }
            // A value whose type lacks [Serializable], or whose namespace starts with System (a
            // Dictionary, for one), ends up shared by the original and the copy. Unity leaves such
            // a field at its initializer value in the clone.
            if ((t.Attributes & TypeAttributes.Serializable) == 0 || (t.Namespace ?? "").StartsWith("System")) return v;
            object n = t.IsValueType ? v : RuntimeHelpers.GetUninitializedObject(t);
            if (!t.IsValueType) map[v] = n;
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(Fields)) f.SetValue(n, f.IsNotSerialized ? f.GetValue(v) : Copy(f.GetValue(v), map));
            return n;
        }
    }
}
