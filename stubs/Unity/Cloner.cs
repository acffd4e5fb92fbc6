// Stand-in for Object.Instantiate's copying: deep-copies a GameObject tree (or an asset) with Unity's serialized-field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static partial class Cloner
    {
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace)
        {
            if (original is GameObject go) return CloneTree(go, parent, position, rotation, worldSpace);
            if (original is Component c)
            {
                var copyGo = CloneTree(c.gameObject, parent, position, rotation, worldSpace, out var map);
                return (Object)map[c];
            }
            return CloneAsset(original);
        }

        // Assets (ScriptableObjects, materials, meshes...): a new instance with the same field rules, shallow for Object references.
        static Object CloneAsset(Object original)
        {
            var type = original.GetType();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { copy = original.ShallowCopy(); }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            CopyFields(original, copy, type, map);
            copy.name = original.name + "(Clone)";
            if (copy is ScriptableObject) { Messages.Call(copy, "Awake"); Messages.Call(copy, "OnEnable"); }
            return copy;
        }

        static GameObject CloneTree(GameObject src, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace)
            => CloneTree(src, parent, position, rotation, worldSpace, out _);

        static GameObject CloneTree(GameObject src, Transform parent, Vector3? position, Quaternion? rotation, bool worldSpace, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = CreateShell(src, map);
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component sc && !(sc is Transform && sc.GetType() == typeof(Transform)))
                    CopyFields(sc, pair.Value, sc.GetType(), map);
            root.name = src.name + "(Clone)";

            var rt = root.transform;
            Vector3 wp = src.transform.position; Quaternion wr = src.transform.rotation;
            if (parent != null)
            {
                rt.parentT = parent;
                parent.children.Add(rt);
                if (worldSpace && !position.HasValue) { rt.position = wp; rt.rotation = wr; }
            }
            else if (!position.HasValue) { rt.position = wp; rt.rotation = wr; }
            if (position.HasValue) { rt.position = position.Value; rt.rotation = rotation ?? Quaternion.identity; }
            root.RefreshActivation();
            return root;
        }

        // Creates the copy's objects and components (no messages yet) and records old -> new.
        static GameObject CreateShell(GameObject src, Dictionary<object, object> map)
        {
            var copy = new GameObject(src.name);
            map[src] = copy;
            copy.layer = src.layer;
            copy.SetActiveSilently(src.activeSelf);
            var st = src.transform;
            if (st.GetType() != typeof(Transform)) copy.AddComponent(st.GetType());
            var ct = copy.transform;
            ct.localPosition = st.localPosition; ct.localRotation = st.localRotation; ct.localScale = st.localScale;
            map[st] = ct;
            foreach (var c in src.components)
            {
                if (c is Transform || !Object.Alive(c)) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachComponent(nc);
                map[c] = nc;
            }
            foreach (var child in st.children)
            {
                var cc = CreateShell(child.gameObject, map);
                cc.transform.parentT = ct;
                ct.children.Add(cc.transform);
            }
            return copy;
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    if (t == typeof(Object) || t == typeof(Component) || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject)) continue;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (t == typeof(Behaviour)) { if (f.Name == "enabledSelf") list.Add(f); continue; }
                        if (t.Assembly == engine) { list.Add(f); continue; }
                        if (f.IsInitOnly || f.IsLiteral) continue;
                        if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                    }
                }
                return fieldCache[type] = list.ToArray();
            }
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<object, object> map)
        {
            foreach (var f in Fields(type))
            {
                bool engineField = f.DeclaringType.Assembly == engine;
                if (!engineField && !Serializable(f.FieldType)) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), map, engineField));
            }
        }

        static bool Serializable(Type t)
        {
            // Any value type counts as copyable here. Unity serializes a user-defined struct only
            // when it carries [Serializable], so Unity leaves a plain struct field at its initial
            // value in the clone, while this stub copies it.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.Assembly == engine) return true;
            // Copies [Serializable] classes only: no generic or System collections besides List<T>.
            return t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericType && !(t.Namespace ?? "").StartsWith("System");
        }

        static object CopyValue(object v, Dictionary<object, object> map, bool engineField)
        {
            // A null reference stays null in the clone. Unity's serializer instead gives a null
            // field of a [Serializable] class type a new default instance.
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Type || v is Delegate || v is Pointer) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), map, engineField), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, engineField));
                return nl;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
                return engineField ? Activator.CreateInstance(t, v) : v;
            if (t.Assembly != engine && !t.IsValueType && !t.IsDefined(typeof(SerializableAttribute), false)) return v;
            if (t.IsValueType && (t.Assembly == engine || t.Assembly == typeof(int).Assembly)) return v;
            // The map keeps shared references and cycles, so two fields that point at one object
            // end up pointing at one copy. Outside [SerializeReference], Unity's serializer writes
            // each such field as its own separate copy.
            if (map.TryGetValue(v, out var done)) return done;
            object copy;
            if (t.IsValueType) copy = v;
            else
            {
                try { copy = Activator.CreateInstance(t, true); }
                catch (MissingMethodException) { return v; }
                map[v] = copy;
            }
            for (var bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
                foreach (var f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    bool eng = bt.Assembly == engine;
                    if (!eng && !(f.IsPublic || f.IsDefined(typeof(SerializeField), false))) continue;
                    if (!eng && !Serializable(f.FieldType)) continue;
                    f.SetValue(copy, CopyValue(f.GetValue(v), map, eng));
                }
            return copy;
        }
    }
}
