// Stand-in for Unity's player loop and Time: the host advances time; each frame calls the scripts' messages in order.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; } = 1f / 60f;
    }

    // The host's handle on time: every frame is one fixed step (FixedUpdate, Update, LateUpdate, OnGUI, then deferred destroys).
    public static partial class EngineLoop
    {
        static readonly List<(Object obj, float at)> pendingDestroys = new List<(Object, float)>();

        public static void Frame()
        {
            float dt = Time.fixedDeltaTime;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            Time.time += dt;
            Time.fixedTime += dt;

            RunStarts();
            Send("FixedUpdate");

            RunStarts();
            Send("Update");
            Send("LateUpdate");

            GUI.BeginFrame();
            // OnGUI runs once per frame here, with a Repaint event only. Unity calls it several
            // times a frame, once per GUI event such as Layout, Repaint and input events.
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
            Event.current = null;

            RunDestroys();
        }

        internal static void ScheduleDestroy(Object obj, float delay) => pendingDestroys.Add((obj, Time.time + Math.Max(0f, delay)));

        static void RunDestroys()
        {
            var due = pendingDestroys.Where(p => p.at <= Time.time + 1e-5f).ToList();
            pendingDestroys.RemoveAll(p => p.at <= Time.time + 1e-5f);
            foreach (var p in due) Object.DestroyNow(p.obj);
        }

        static int Order(Type t)
        {
            var a = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            return a?.order ?? 0;
        }

        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        // Enabled behaviours on active objects, ordered by [DefaultExecutionOrder], then by creation.
        static List<MonoBehaviour> Behaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (c is MonoBehaviour mb && Object.Alive(mb) && mb.enabled && mb.awoken) list.Add(mb);
            }
            return list.Select((b, i) => (b, i)).OrderBy(p =>
            {
                var t = p.b.GetType();
                if (!orders.TryGetValue(t, out var o)) orders[t] = o = Order(t);
                return o;
            }).ThenBy(p => p.i).Select(p => p.b).ToList();
        }

        static void RunStarts()
        {
            foreach (var b in Behaviours())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Messages.Call(b, "Start"); }
        }

        static void Send(string message)
        {
            foreach (var b in Behaviours())
                if (b.isActiveAndEnabled && b.started && Messages.Has(b.GetType(), message)) Messages.Call(b, message);
        }
    }
}
