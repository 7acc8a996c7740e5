// Stand-in for the Unity engine's player loop: UnityEngine.EngineLoop.Step(dt) advances one frame (Time values, Start, FixedUpdate,
// a physics step, Update, Invoke timers, coroutines, LateUpdate, OnGUI, timed Destroy, and the PlayerLoop phases' delegates). Messages are found by reflection
// and called through MethodInfo.Invoke, so Harmony patches on them apply. An exception in one message is logged and the frame goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> s_registered = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> s_order = new Dictionary<Type, int>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour owner;
            public string method;
            public float time;
            public float repeat;
        }

        /// <summary>Advances the engine by one frame of dt seconds (scaled by Time.timeScale for game time) and runs the frame's messages.</summary>
        public static void Step(float dt)
        {
            Time.Advance(dt);
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.Initialization));

            List<MonoBehaviour> list = Snapshot();
            foreach (MonoBehaviour mb in list)
            {
                if (!mb.m_live || mb.m_started || mb.m_destroyed) continue;
                mb.m_started = true;
                object r = SendMessage(mb, "Start");
                if (r is IEnumerator e && IsAlive(mb) && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
            }
            // FixedUpdate and the physics step run exactly once per frame, with
            // Time.fixedDeltaTime and whatever dt is. Unity instead runs as many fixed steps as
            // the elapsed time holds: with dt 0.1 and fixedDeltaTime 0.02, Unity would call
            // FixedUpdate five times where this loop calls it once, and Unity would call it zero
            // times for a dt below one step.
            RunMessage(list, "FixedUpdate");
            Physics.Step(Time.fixedDeltaTime);
            RunMessage(list, "Update");
            RunInvokes();
            RunCoroutines();
            RunMessage(list, "LateUpdate");
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PreLateUpdate));
            Canvas.SendWillRenderCanvases();
            // OnGUI runs for the layout pass, then for the repaint pass; GUI coordinates have y downward
            var guiMouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Only a Layout event and then a Repaint event reach OnGUI, once each per frame. Unity
            // also calls OnGUI for input events such as MouseDown, KeyDown and ScrollWheel, so
            // code that reacts to those event types never runs here.
            Event.current = new Event { type = EventType.Layout, mousePosition = guiMouse };
            RunMessage(list, "OnGUI");
            Event.current = new Event { type = EventType.Repaint, mousePosition = guiMouse };
            RunMessage(list, "OnGUI");
            RunPendingDestroys();
            LowLevel.PlayerLoop.RunPhase(typeof(PlayerLoop.PostLateUpdate));
        }

        private static bool IsAlive(Object o) => Object.IsAlive(o);

        private static List<MonoBehaviour> Snapshot()
        {
            s_behaviours.RemoveAll(mb =>
            {
                if (mb.m_destroyed) { s_registered.Remove(mb); return true; }
                return false;
            });
            var list = new List<MonoBehaviour>(s_behaviours);
            // stable sort by [DefaultExecutionOrder]
            var indexed = new List<(int order, int index, MonoBehaviour mb)>(list.Count);
            for (int i = 0; i < list.Count; i++) indexed.Add((OrderOf(list[i].GetType()), i, list[i]));
            indexed.Sort((a, b) => a.order != b.order ? a.order.CompareTo(b.order) : a.index.CompareTo(b.index));
            for (int i = 0; i < list.Count; i++) list[i] = indexed[i].mb;
            return list;
        }

        private static int OrderOf(Type t)
        {
            if (!s_order.TryGetValue(t, out int order))
            {
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_order[t] = order;
            }
            return order;
        }

        private static void RunMessage(List<MonoBehaviour> list, string message)
        {
            foreach (MonoBehaviour mb in list)
                if (mb.m_live && mb.m_started && !mb.m_destroyed) SendMessage(mb, message);
        }

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            if (s_registered.Add(mb)) s_behaviours.Add(mb);
        }

        // ---- reflection calls ----

        internal static MethodInfo FindMethod(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                {
                    foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (candidate.Name == name && !candidate.IsGenericMethodDefinition && candidate.GetParameters().Length <= 1)
                        {
                            if (m == null || candidate.GetParameters().Length == 0) m = candidate;
                        }
                }
                s_methods[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Calls the named parameterless message on target if it has one; returns its result. Exceptions are logged.</summary>
        internal static object SendMessage(MonoBehaviour target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null || m.GetParameters().Length > 0) return null;
            return Call(target, m);
        }

        internal static bool TrySendMessage(MonoBehaviour target, string name, object value)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            Call(target, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            return true;
        }

        internal static object Call(object target, MethodInfo m, object[] args = null)
        {
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : args ?? new object[m.GetParameters().Length]);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target as Object);
                return null;
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (c.m_owner == owner && (routine == null || c.m_root == routine)) c.Stop();
        }

        private static void RunCoroutines()
        {
            foreach (Coroutine c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (!IsAlive(c.m_owner) || !c.m_owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.m_lastStepFrame == Time.frameCount) continue;
                if (c.IsWaiting()) continue;
                c.Advance();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => s_invokes.Add(new InvokeEntry { owner = owner, method = method, time = Time.time + time, repeat = repeat });

        internal static void CancelInvokes(MonoBehaviour owner, string method)
            => s_invokes.RemoveAll(e => e.owner == (object)owner && (method == null || e.method == method));

        internal static bool IsInvoking(MonoBehaviour owner, string method)
            => s_invokes.Exists(e => e.owner == (object)owner && (method == null || e.method == method));

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.owner.m_destroyed) { s_invokes.Remove(e); continue; }
                if (Time.time < e.time || !e.owner.isActiveAndEnabled && e.repeat > 0f) continue;
                if (e.repeat > 0f) e.time += e.repeat;
                else s_invokes.Remove(e);
                SendMessage(e.owner, e.method);
            }
        }

        // ---- timed Destroy ----

        internal static void ScheduleDestroy(Object obj, float at) => s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, at));

        private static void RunPendingDestroys()
        {
            foreach (KeyValuePair<Object, float> p in s_pendingDestroy.ToArray())
            {
                if (p.Value > Time.time) continue;
                s_pendingDestroy.Remove(p);
                Object.DestroyNow(p.Key);
            }
        }
    }
}
