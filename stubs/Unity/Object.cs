// Stand-in for UnityEngine.Object: named engine objects whose destruction makes them equal null.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId;
        [NonSerialized] int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        internal Object ShallowCopy()
        {
            var c = (Object)MemberwiseClone();
            c.instanceId = System.Threading.Interlocked.Increment(ref nextId);
            return c;
        }

        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Every live component of the type on an active object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var found = new System.Collections.Generic.List<T>();
            foreach (var go in GameObject.Live.ToArray())
                if (go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
            return found.ToArray();
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Transform t: if (t.gameObject) t.gameObject.DestroyTree(); break;
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: obj.destroyed = true; break;
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation, true);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, position, rotation, true);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Call(so, "Awake");
            Messages.Call(so, "OnEnable");
            return so;
        }
    }
}
