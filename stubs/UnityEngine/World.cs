// Stand-in for the Unity engine's player loop: the scene's root objects, MonoBehaviour messages (Awake, OnEnable,
// Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy), coroutines, deferred Destroy and Time.
// The host steps the world with World.Step(seconds): fixed steps of Time.fixedDeltaTime, then one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static float timeF, fixedTimeF, deltaF = 0.02f, unscaledTimeF;
        internal static bool inFixed;
        public static float time => inFixed ? fixedTimeF : timeF;
        public static float deltaTime => inFixed ? fixedDeltaTime : deltaF;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => unscaledTimeF;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }

    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator rootRoutine;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float resumeAt;
        internal Coroutine waitFor;
        internal int lastFrame = -1;
        internal bool done;
    }

    public static partial class World
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<MonoBehaviour> liveBehaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<(Object obj, float at)> delayedDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static int assetScope, silent;
        static float fixedAccum;
        public static bool InStep { get; private set; }
        // Extra per-fixed-step work (e.g. the game stand-in's motors) run after FixedUpdate.
        public static event Action onFixedStep;

        public static IReadOnlyList<GameObject> Roots => roots;

        // Objects created or loaded while this is open are assets (prefabs): no messages, not part of the scene.
        public static IDisposable AssetScope() { assetScope++; return new ScopeEnd(); }
        sealed class ScopeEnd : IDisposable { bool d; public void Dispose() { if (!d) { d = true; assetScope--; } } }
        public static T LoadAsAsset<T>(Func<T> load) { using (AssetScope()) return load(); }

        public static void Step(float seconds)
        {
            if (InStep) throw new InvalidOperationException("World.Step is not re-entrant");
            FlushDestroy();
            InStep = true;
            try
            {
                float dt = seconds * Time.timeScale;
                fixedAccum += dt;
                float fdt = Time.fixedDeltaTime;
                // Unity caps the catch-up with Time.maximumDeltaTime, but here nothing limits it.
                // Every fixed step the scaled time covers runs, so Step(1f) at the default 0.02
                // runs 50 FixedUpdate passes before the frame.
                while (fdt > 0 && fixedAccum >= fdt - 1e-6f)
                {
                    fixedAccum -= fdt;
                    Time.fixedTimeF += fdt;
                    Time.inFixed = true;
                    try
                    {
                        RunStarts();
                        foreach (var mb in Ordered()) if (mb.live) CallMessage(mb, "FixedUpdate");
                        Physics.Simulate(fdt);
                        onFixedStep?.Invoke();
                    }
                    finally { Time.inFixed = false; }
                }
                Time.timeF += dt; Time.deltaF = dt; Time.unscaledTimeF += seconds;
                Time.frameCount++;
                RunStarts();
                foreach (var mb in Ordered()) if (mb.live) CallMessage(mb, "Update");
                TickCoroutines();
                foreach (var mb in Ordered()) if (mb.live) CallMessage(mb, "LateUpdate");
                for (int i = delayedDestroy.Count - 1; i >= 0; i--)
                    if (delayedDestroy[i].at <= Time.timeF + 1e-6f) { pendingDestroy.Add(delayedDestroy[i].obj); delayedDestroy.RemoveAt(i); }
                FlushDestroy();
            }
            finally { InStep = false; }
        }

        static void RunStarts()
        {
            if (pendingStart.Count == 0) return;
            var list = pendingStart.ToArray(); pendingStart.Clear();
            foreach (var mb in list)
            {
                if (mb.destroyed || mb.started) continue;
                if (!mb.live) { mb.startQueued = false; continue; }
                mb.started = true; CallMessage(mb, "Start");
            }
        }

        // --- activation -------------------------------------------------------------------------------------------
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static int Order(MonoBehaviour mb)
        {
            var t = mb.GetType();
            lock (orders) { if (!orders.TryGetValue(t, out int o)) orders[t] = o = (Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true) as DefaultExecutionOrder)?.order ?? 0; return o; }
        }
        // The live behaviours in execution order (DefaultExecutionOrder, then enable order).
        static MonoBehaviour[] Ordered()
        {
            var a = liveBehaviours.ToArray(); var keys = new int[a.Length];
            // Order comes only from the DefaultExecutionOrder attribute, and ties keep the order
            // in which behaviours went live. Unity also applies the project's Script Execution
            // Order settings and does not promise any order between equal values.
            bool any = false; for (int i = 0; i < a.Length; i++) { keys[i] = Order(a[i]); any |= keys[i] != 0; }
            if (!any) return a;
            var idx = new int[a.Length]; for (int i = 0; i < idx.Length; i++) idx[i] = i;
            Array.Sort(idx, (x, y) => keys[x] != keys[y] ? keys[x].CompareTo(keys[y]) : x.CompareTo(y));
            var r = new MonoBehaviour[a.Length]; for (int i = 0; i < r.Length; i++) r[i] = a[idx[i]];
            return r;
        }

        internal static void Refresh(GameObject go)
        {
            if (go == null || go.destroyed) return;
            foreach (var c in go.components.ToArray()) RefreshComponent(c);
            foreach (var ch in go.transform.children.ToArray()) Refresh(ch.gameObject);
        }
        internal static void Activate(GameObject go) => Refresh(go);

        internal static void RefreshComponent(Component c)
        {
            if (silent > 0 || c.destroyed) return;
            bool goLive = c.go.live;
            if (!(c is MonoBehaviour mb))
            {
                bool l = goLive && (!(c is Behaviour b) || b.enabledField);
                if (l != c.engineLive) { c.engineLive = l; try { c.OnEngineLive(l); } catch (Exception ex) { Report(ex); } }
                return;
            }
            if (goLive && !mb.awoken)
            {
                mb.awoken = true; CallMessage(mb, "Awake");
                if (mb.destroyed) return;
                goLive = c.go.live;
            }
            bool live = goLive && mb.enabledField;
            if (live == mb.live) return;
            mb.live = live;
            if (live)
            {
                liveBehaviours.Add(mb);
                if (!mb.started && !mb.startQueued) { mb.startQueued = true; pendingStart.Add(mb); }
                CallMessage(mb, "OnEnable");
            }
            else
            {
                liveBehaviours.Remove(mb);
                CallMessage(mb, "OnDisable");
                if (!goLive) StopCoroutine(mb, null, null);
            }
        }
        internal static void BeginSilent() => silent++;
        internal static void EndSilent() => silent--;

        // --- messages -----------------------------------------------------------------------------------------------
        static MethodInfo Find(Type t, string name, int argc)
        {
            lock (methodCache)
            {
                if (methodCache.TryGetValue((t, name + argc), out var m)) return m;
                for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(object); b = b.BaseType)
                {
                    foreach (var mi in b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length == argc && !mi.ContainsGenericParameters) { m = mi; break; }
                    if (m != null) break;
                }
                return methodCache[(t, name + argc)] = m;
            }
        }
        public static void CallMessage(object target, string name) => CallMessage(target, name, null);
        internal static void CallMessage(object target, string name, object arg)
        {
            var m = Find(target.GetType(), name, 0);
            object[] args = null;
            if (arg != null) { var m1 = Find(target.GetType(), name, 1); if (m1 != null) { m = m1; args = new[] { arg }; } }
            if (m == null) return;
            try
            {
                var r = m.Invoke(target, args);
                if (r is IEnumerator e && target is MonoBehaviour mb && (name == "Start")) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Report(ex.InnerException ?? ex); }
        }
        internal static void Report(Exception ex) => Debug.LogException(ex);

        // --- coroutines ---------------------------------------------------------------------------------------------
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            var co = new Coroutine { owner = owner, rootRoutine = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Advance(co);
            return co;
        }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (var c in coroutines.ToArray())
                if (c.owner == (object)owner && (co == null && routine == null || c == co || c.rootRoutine == routine)) { c.done = true; coroutines.Remove(c); }
        }
        static void TickCoroutines()
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner != null && (co.owner.destroyed || !co.owner.go.live)) { co.done = true; coroutines.Remove(co); continue; }
                if (co.lastFrame == Time.frameCount) continue;
                if (co.waitFor != null && !co.waitFor.done) continue;
                if (co.resumeAt > Time.timeF + 1e-6f) continue;
                Advance(co);
            }
        }
        static void Advance(Coroutine co)
        {
            co.lastFrame = Time.frameCount; co.waitFor = null; co.resumeAt = 0;
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Report(ex); co.stack.Clear(); break; }
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                switch (y)
                {
                    case null: return;
                    case WaitForSeconds w: co.resumeAt = Time.timeF + w.seconds; return;
                    case Coroutine c: if (!c.done) { co.waitFor = c; return; } continue;
                    case IEnumerator e: co.stack.Push(e); continue;
                    default: return;
                }
            }
            co.done = true; coroutines.Remove(co);
        }

        // --- destruction --------------------------------------------------------------------------------------------
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (Object.IsNull(obj)) return;
            if (t > 0) { delayedDestroy.Add((obj, Time.timeF + t)); return; }
            obj.pendingDestroy = true;
            pendingDestroy.Add(obj);
        }
        static void FlushDestroy()
        {
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray(); pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }
        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>(); Collect(go, all);
                foreach (var g in all) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb && mb.live) { mb.live = false; liveBehaviours.Remove(mb); CallMessage(mb, "OnDisable"); }
                foreach (var g in all) foreach (var c in g.components.ToArray()) if (c is MonoBehaviour mb && mb.awoken) CallMessage(mb, "OnDestroy");
                if (go.destroyed) return;
                go.transform.Detach();
                foreach (var g in all)
                {
                    foreach (var c in g.components.ToArray()) KillComponent(c);
                    g.destroyed = true;
                }
            }
            else if (obj is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead."); return; }
                if (c is MonoBehaviour mb)
                {
                    if (mb.live) { mb.live = false; liveBehaviours.Remove(mb); CallMessage(mb, "OnDisable"); }
                    if (mb.awoken) CallMessage(mb, "OnDestroy");
                }
                KillComponent(c);
                c.go?.components.Remove(c);
            }
            else obj.destroyed = true;
        }
        static void KillComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb) { liveBehaviours.Remove(mb); StopCoroutine(mb, null, null); }
            if (c is Collider col) colliders.Remove(col);
            try { c.OnEngineDestroy(); } catch (Exception ex) { Report(ex); }
            c.destroyed = true;
        }
        static void Collect(GameObject g, List<GameObject> all) { all.Add(g); foreach (var ch in g.transform.children) Collect(ch.gameObject, all); }

        // --- enumeration --------------------------------------------------------------------------------------------
        internal static IEnumerable<GameObject> AllGameObjects(bool includeInactive)
        {
            var stack = new Stack<GameObject>();
            for (int i = roots.Count - 1; i >= 0; i--) stack.Push(roots[i]);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                if (g.destroyed || (!includeInactive && !g.activeSelf)) continue;
                yield return g;
                var ch = g.transform.children;
                for (int i = ch.Count - 1; i >= 0; i--) stack.Push(ch[i].gameObject);
            }
        }
        internal static List<Object> FindAll(Type t, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (var g in AllGameObjects(includeInactive))
            {
                if (t.IsInstanceOfType(g)) r.Add(g);
                foreach (var c in g.components)
                    if (t.IsInstanceOfType(c) && !c.destroyed && (includeInactive || !(c is Behaviour b) || b.enabledField)) r.Add(c);
            }
            return r;
        }
    }
}
