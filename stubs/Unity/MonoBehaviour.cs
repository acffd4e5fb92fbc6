// Stand-in for UnityEngine.MonoBehaviour: script components whose messages the engine loop calls by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<(string method, float at, float repeat)> invokes = new List<(string, float, float)>();

        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(routine, this);
            coroutines.Add(co);
            co.Step();
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in coroutines.ToArray()) if (c.root == routine) StopCoroutine(c); }
        public void StopAllCoroutines() { foreach (var c in coroutines) c.done = true; coroutines.Clear(); }

        public void Invoke(string methodName, float time) => invokes.Add((methodName, Time.time + time, -1f));
        public void InvokeRepeating(string methodName, float time, float repeatRate) => invokes.Add((methodName, Time.time + time, repeatRate));
        public void CancelInvoke() => invokes.Clear();
        public void CancelInvoke(string methodName) => invokes.RemoveAll(i => i.method == methodName);
        public bool IsInvoking(string methodName) => invokes.Exists(i => i.method == methodName);

        internal override void Deactivate()
        {
            base.Deactivate();
            // Disabling a behaviour keeps its coroutines; deactivating its object stops them.
            if (go == null || !go.activeInHierarchy || destroyed) StopAllCoroutines();
        }

        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count; i++)
            {
                var inv = invokes[i];
                if (inv.at > Time.time + 1e-5f) continue;
                if (inv.repeat > 0f) invokes[i] = (inv.method, inv.at + inv.repeat, inv.repeat);
                else { invokes.RemoveAt(i); i--; }
                Messages.Call(this, inv.method);
                if (!Alive(this)) return;
            }
        }

        public static void print(object message) => Debug.Log(message);
    }

    public partial class YieldInstruction { }
    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    // A running IEnumerator: steps after Update each frame, or at the end of the frame, or once its wait is over.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator root;
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        internal float resumeAt = float.NegativeInfinity;
        internal bool atEndOfFrame, atFixed;
        internal Coroutine waitingFor;

        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { root = routine; this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            atEndOfFrame = atFixed = false;
            waitingFor = null;
            while (!done && stack.Count > 0)
            {
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w: resumeAt = Time.time + w.seconds; return;
                    case WaitForEndOfFrame _: atEndOfFrame = true; return;
                    case WaitForFixedUpdate _: atFixed = true; return;
                    case Coroutine c: waitingFor = c; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: resumeAt = float.NegativeInfinity; return;
                }
            }
            done = true;
            owner.coroutines.Remove(this);
        }

        internal bool Ready(bool endOfFrame, bool fixedStep)
        {
            if (done) return false;
            if (waitingFor != null) return waitingFor.done;
            if (atEndOfFrame) return endOfFrame;
            if (atFixed) return fixedStep;
            if (endOfFrame || fixedStep) return false;
            return Time.time + 1e-5f >= resumeAt;
        }
    }

    // Finds and calls message methods by name (private ones too), cached per type.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t != null && t != typeof(object) && m == null; t = t.BaseType)
                    foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.ContainsGenericParameters
                            && (mi.GetParameters().Length == 0 || m == null)) { m = mi; if (mi.GetParameters().Length == 0) break; }
                cache[(type, name)] = m;
                return m;
            }
        }

        internal static bool Has(Type type, string name) => Find(type, name) != null;

        internal static void Call(object target, string name, object arg = null)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return;
            try { m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed partial class SerializeField : Attribute { }
}
