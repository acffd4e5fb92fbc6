// Stand-in for UnityEngine.GameObject: a tracked scene object holding its components and its active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every live scene object, so the engine loop can find them.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            var t = new Transform();
            t.go = this;
            this.components.Add(t);
            t.awoken = true;
            if (components != null) foreach (var c in components) AddComponent(c);
        }

        public Transform transform => components.Count > 0 ? components[0] as Transform : null;
        /// <summary>
        /// Any int is kept as the layer here, while Unity accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => Alive(this) && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            RefreshActivation();
        }

        internal void SetActiveSilently(bool value) => active = value;

        // Delivers Awake/OnEnable or OnDisable to every component of the subtree whose state changed.
        internal void RefreshActivation()
        {
            if (!Alive(this)) return;
            bool act = activeInHierarchy;
            foreach (var c in components.ToArray())
            {
                if (!Alive(c)) continue;
                if (act) c.Activate(); else c.Deactivate();
            }
            foreach (var child in transform.children.ToArray()) child.gameObject.RefreshActivation();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var nt = (Transform)Activator.CreateInstance(type, true);
                nt.go = this;
                nt.awoken = true;
                nt.TakeOver(transform);
                components[0] = nt;
                return nt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 != null && GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            if (activeInHierarchy) c.Activate();
            return c;
        }

        internal void AttachComponent(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        internal void RemoveComponent(Component c)
        {
            c.Deactivate();
            if (c.awoken) Messages.Call(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (!Alive(this)) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray())
            {
                if (!Alive(c)) continue;
                c.Deactivate();
                if (c.awoken && !(c is Transform)) Messages.Call(c, "OnDestroy");
            }
            foreach (var c in components) c.destroyed = true;
            var p = transform.parent;
            if ((object)p != null) p.children.Remove(transform);
            transform.parentT = null;
            destroyed = true;
            Live.Remove(this);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c) && Alive(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in components) if (c is T t && Alive(c)) l.Add(t);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var t in GetComponentsInChildren<T>(includeInactive)) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            CollectChildren(this, includeInactive, l);
            return l.ToArray();
        }
        static void CollectChildren<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components) if (c is T t && Alive(c)) results.Add(t);
            foreach (var child in go.transform.children) CollectChildren(child.gameObject, includeInactive, results);
        }
    }

    public partial class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        internal virtual void Activate()
        {
            if (!awoken) { awoken = true; Messages.Call(this, "Awake"); }
        }
        internal virtual void Deactivate() { }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        bool enabledSelf = true;
        internal bool enableSent;

        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                if (go == null || !go.activeInHierarchy) return;
                if (value) Activate(); else Deactivate();
            }
        }
        public bool isActiveAndEnabled => Alive(this) && enabledSelf && go != null && go.activeInHierarchy;

        internal override void Activate()
        {
            base.Activate();
            if (enabledSelf && !enableSent && Alive(this)) { enableSent = true; Messages.Call(this, "OnEnable"); }
        }
        internal override void Deactivate()
        {
            if (enableSent) { enableSent = false; Messages.Call(this, "OnDisable"); }
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        /// <summary>
        /// This stub holds only one required type, unlike Unity's RequireComponent, which also has
        /// constructors for two or three types (stored in m_Type1 and m_Type2) that AddComponent
        /// adds as well.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
