// Stand-in for Unity's player loop: lifecycle messages, fixed/update/late phases, coroutines, Invoke timers and delayed destroys.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal enum WaitKind
    {
        Frame,
        Seconds,
        FixedUpdate,
        EndOfFrame,
        Coroutine
    }

    public static class EngineLoop
    {
        private sealed class InvokeEntry
        {
            public MonoBehaviour Owner;
            public string Method;
            public double Due;
            public float Repeat;
            public bool Cancelled;
        }

        private static readonly SortedDictionary<int, GameObject> s_live = new SortedDictionary<int, GameObject>();
        private static readonly List<Component> s_scripts = new List<Component>();
        private static readonly List<Component> s_pendingStart = new List<Component>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly List<KeyValuePair<Object, double>> s_destroyQueue = new List<KeyValuePair<Object, double>>();
        private static int s_sequence;
        private static int s_fixedSteps;
        private static int s_endOfFramePasses;
        private static bool s_scriptsDirty;

        // Raised after the FixedUpdate scripts of each fixed step (where physics moves bodies).
        public static event Action FixedStep;

        // Raised after Update, its coroutines and Invoke timers, before LateUpdate (where animation advances).
        public static event Action FrameUpdate;

        // Set by Application.Quit; the host stops stepping when it sees it.
        public static bool QuitRequested { get; internal set; }

        public static int ExitCode { get; internal set; }

        public static void Run(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++)
            {
                Step(dt);
            }
        }

        public static void Step(float deltaTime = 0.02f)
        {
            Input.BeginFrame();
            Time.BeginFrame(deltaTime);
            RunStarts();
            // This loop sets no cap on the number of fixed steps in one frame, while Unity bounds
            // the catch-up through Time.maximumDeltaTime.
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5 && Time.fixedDeltaTime > 0f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try
                {
                    RunPhase(m => m.FixedUpdate);
                    Raise(FixedStep);
                    s_fixedSteps++;
                    ResumeCoroutines(WaitKind.FixedUpdate);
                }
                finally
                {
                    Time.s_inFixedStep = false;
                }
            }
            RunStarts();
            RunPhase(m => m.Update);
            ResumeCoroutines(WaitKind.Frame);
            RunInvokes();
            Raise(FrameUpdate);
            RunPhase(m => m.LateUpdate);
            s_endOfFramePasses++;
            ResumeCoroutines(WaitKind.EndOfFrame);
            RunDestroyQueue();
            if (s_scriptsDirty)
            {
                s_scripts.RemoveAll(c => c.m_destroyed);
                s_coroutines.RemoveAll(c => c.m_done);
                s_invokes.RemoveAll(e => e.Cancelled);
                s_scriptsDirty = false;
            }
        }

        // Destroys every object and sets the clock back to zero.
        public static void Reset()
        {
            foreach (GameObject go in LiveGameObjects())
            {
                if (!go.m_destroyed && go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            s_live.Clear();
            s_scripts.Clear();
            s_pendingStart.Clear();
            foreach (Coroutine co in s_coroutines)
            {
                co.m_done = true;
            }
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroyQueue.Clear();
            s_fixedSteps = 0;
            s_endOfFramePasses = 0;
            QuitRequested = false;
            ExitCode = 0;
            Time.ResetClock();
            Input.ResetKeys();
            Application.ResetQuit();
        }

        // Destroys the root objects not kept by DontDestroyOnLoad, as a scene change does.
        public static void UnloadScene()
        {
            foreach (GameObject go in LiveGameObjects())
            {
                if (!go.m_destroyed && go.transform.parent == null && !go.m_dontDestroyOnLoad)
                {
                    go.DestroyNow();
                }
            }
        }

        private static void Raise(Action handlers)
        {
            if (handlers == null)
            {
                return;
            }
            foreach (Action a in handlers.GetInvocationList())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void RegisterGameObject(GameObject go) => s_live[go.GetInstanceID()] = go;

        internal static void UnregisterGameObject(GameObject go)
        {
            s_live.Remove(go.GetInstanceID());
            s_scriptsDirty = true;
        }

        internal static List<GameObject> LiveGameObjects() => new List<GameObject>(s_live.Values);

        internal static void RegisterComponent(Component c)
        {
            c.m_sequence = ++s_sequence;
            Messages m = Messages.For(c.GetType());
            c.m_executionOrder = m.Order;
            if (!m.PerFrame)
            {
                return;
            }
            int lo = 0;
            int hi = s_scripts.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (s_scripts[mid].m_executionOrder <= c.m_executionOrder)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            s_scripts.Insert(lo, c);
        }

        // Awake once, then OnEnable when the component is switched on in an active hierarchy.
        internal static void ActivateComponent(Component c)
        {
            if (c.m_destroyed)
            {
                return;
            }
            Messages m = Messages.For(c.GetType());
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                CallMessage(c, m.Awake);
                if (c.m_destroyed || !c.m_gameObject.activeInHierarchy)
                {
                    return;
                }
            }
            if (c.IsSwitchedOn && !c.m_enableCalled)
            {
                c.m_enableCalled = true;
                CallMessage(c, m.OnEnable);
                if (!c.m_started)
                {
                    if (m.Start == null && !m.PerFrame)
                    {
                        c.m_started = true;
                    }
                    else
                    {
                        s_pendingStart.Add(c);
                    }
                }
            }
        }

        internal static void DeactivateComponent(Component c, bool hierarchy)
        {
            if (c.m_enableCalled)
            {
                c.m_enableCalled = false;
                CallMessage(c, Messages.For(c.GetType()).OnDisable);
            }
            if (hierarchy && c is MonoBehaviour mb)
            {
                StopCoroutines(mb, co => true);
            }
        }

        internal static void CallOnDestroy(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, co => true);
                CancelInvokes(mb, null);
            }
            if (c.m_awoken)
            {
                c.m_awoken = false;
                CallMessage(c, Messages.For(c.GetType()).OnDestroy);
            }
            s_scriptsDirty = true;
        }

        // Walks the hierarchy below an object whose active-in-hierarchy state changed.
        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (c.m_destroyed)
                {
                    continue;
                }
                if (active)
                {
                    if (!go.activeInHierarchy)
                    {
                        return;
                    }
                    ActivateComponent(c);
                }
                else
                {
                    DeactivateComponent(c, true);
                }
            }
            foreach (Transform child in go.transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf && !child.m_destroyed)
                {
                    HierarchyActiveChanged(child.gameObject, active);
                }
            }
        }

        // Awake and OnEnable for a ScriptableObject (or other loose object) when it comes to be.
        internal static void WakeLoose(Object o)
        {
            Messages m = Messages.For(o.GetType());
            CallMessage(o, m.Awake);
            CallMessage(o, m.OnEnable);
        }

        internal static object CallMessage(object target, MethodInfo method, object[] args = null)
        {
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }

        private static void RunStarts()
        {
            if (s_pendingStart.Count == 0)
            {
                return;
            }
            var pending = s_pendingStart.ToArray();
            s_pendingStart.Clear();
            Array.Sort(pending, (a, b) => a.m_executionOrder != b.m_executionOrder
                ? a.m_executionOrder.CompareTo(b.m_executionOrder)
                : a.m_sequence.CompareTo(b.m_sequence));
            foreach (Component c in pending)
            {
                // One switched off before its Start is queued again by ActivateComponent when switched on.
                if (c.m_destroyed || c.m_started || !c.m_enableCalled)
                {
                    continue;
                }
                c.m_started = true;
                object result = CallMessage(c, Messages.For(c.GetType()).Start);
                if (result is IEnumerator routine && c is MonoBehaviour mb && mb.isActiveAndEnabled)
                {
                    StartCoroutine(mb, routine, "Start");
                }
            }
        }

        private static void RunPhase(Func<Messages, MethodInfo> pick)
        {
            foreach (Component c in s_scripts.ToArray())
            {
                if (!c.m_destroyed && c.m_started && c.m_enableCalled)
                {
                    CallMessage(c, pick(Messages.For(c.GetType())));
                }
            }
        }

        internal static void QueueDestroy(Object obj, float t) =>
            s_destroyQueue.Add(new KeyValuePair<Object, double>(obj, Time.s_time + Math.Max(0f, t)));

        private static void RunDestroyQueue()
        {
            for (int pass = 0; pass < 16 && s_destroyQueue.Count > 0; pass++)
            {
                var due = new List<Object>();
                for (int i = 0; i < s_destroyQueue.Count; i++)
                {
                    if (s_destroyQueue[i].Value <= Time.s_time + 1e-5)
                    {
                        due.Add(s_destroyQueue[i].Key);
                        s_destroyQueue.RemoveAt(i--);
                    }
                }
                if (due.Count == 0)
                {
                    return;
                }
                foreach (Object o in due)
                {
                    if (!o.m_destroyed)
                    {
                        o.DestroyNow();
                    }
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { m_owner = owner, m_root = routine, m_methodName = methodName };
            co.m_stack.Push(routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Predicate<Coroutine> match)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (!co.m_done && co.m_owner == owner && match(co))
                {
                    Finish(co);
                }
            }
        }

        // Runs a coroutine until its next wait; nested enumerators run in place of their parent.
        private static void Advance(Coroutine co)
        {
            while (!co.m_done)
            {
                IEnumerator top = co.m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, co.m_owner);
                    Finish(co);
                    return;
                }
                if (co.m_done)
                {
                    return;
                }
                if (!moved)
                {
                    co.m_stack.Pop();
                    if (co.m_stack.Count == 0)
                    {
                        Finish(co);
                        return;
                    }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        co.m_until = Time.s_time + w.m_Seconds;
                        Wait(co, WaitKind.Seconds);
                        return;
                    case WaitForFixedUpdate _:
                        Wait(co, WaitKind.FixedUpdate);
                        return;
                    case WaitForEndOfFrame _:
                        Wait(co, WaitKind.EndOfFrame);
                        return;
                    case Coroutine other:
                        if (other.m_done)
                        {
                            continue;
                        }
                        co.m_wait = WaitKind.Coroutine;
                        co.m_waitingOn = other;
                        other.m_waiters.Add(co);
                        return;
                    case IEnumerator nested:
                        co.m_stack.Push(nested);
                        continue;
                    default:
                        Wait(co, WaitKind.Frame);
                        return;
                }
            }
        }

        private static void Wait(Coroutine co, WaitKind kind)
        {
            co.m_wait = kind;
            co.m_mark = kind == WaitKind.FixedUpdate ? s_fixedSteps : kind == WaitKind.EndOfFrame ? s_endOfFramePasses : Time.frameCount;
        }

        private static void Finish(Coroutine co)
        {
            if (co.m_done)
            {
                return;
            }
            co.m_done = true;
            s_scriptsDirty = true;
            foreach (Coroutine w in co.m_waiters.ToArray())
            {
                if (!w.m_done && w.m_waitingOn == co)
                {
                    w.m_waitingOn = null;
                    Advance(w);
                }
            }
        }

        private static void ResumeCoroutines(WaitKind phase)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done)
                {
                    continue;
                }
                if (co.m_owner == null)
                {
                    Finish(co);
                    continue;
                }
                bool ready;
                switch (co.m_wait)
                {
                    case WaitKind.Frame:
                        ready = phase == WaitKind.Frame && co.m_mark < Time.frameCount;
                        break;
                    case WaitKind.Seconds:
                        ready = phase == WaitKind.Frame && co.m_mark < Time.frameCount && Time.s_time >= co.m_until - 1e-5;
                        break;
                    case WaitKind.FixedUpdate:
                        ready = phase == WaitKind.FixedUpdate && co.m_mark < s_fixedSteps;
                        break;
                    case WaitKind.EndOfFrame:
                        ready = phase == WaitKind.EndOfFrame && co.m_mark < s_endOfFramePasses;
                        break;
                    default:
                        ready = false;
                        break;
                }
                if (ready)
                {
                    Advance(co);
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            if (repeatRate >= 0f && repeatRate < 0.00001f)
            {
                Debug.LogError("Invoke repeat rate has to be larger than 0.00001F");
                return;
            }
            s_invokes.Add(new InvokeEntry { Owner = owner, Method = methodName, Due = Time.s_time + Math.Max(0f, time), Repeat = repeatRate });
        }

        internal static void CancelInvokes(MonoBehaviour owner, string methodName)
        {
            foreach (InvokeEntry e in s_invokes)
            {
                if (e.Owner == (object)owner && (methodName == null || e.Method == methodName))
                {
                    e.Cancelled = true;
                    s_scriptsDirty = true;
                }
            }
        }

        private static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.Cancelled || Time.s_time < e.Due - 1e-5)
                {
                    continue;
                }
                if (e.Owner.m_destroyed)
                {
                    e.Cancelled = true;
                    s_scriptsDirty = true;
                    continue;
                }
                MethodInfo m = Messages.FindMethod(e.Owner.GetType(), e.Method, 0);
                if (e.Repeat > 0f)
                {
                    e.Due += e.Repeat;
                }
                else
                {
                    e.Cancelled = true;
                    s_scriptsDirty = true;
                }
                if (m == null)
                {
                    Debug.LogError("Trying to Invoke method: " + e.Owner.GetType().Name + "." + e.Method + " couldn't be called.");
                    e.Cancelled = true;
                    continue;
                }
                CallMessage(e.Owner, m);
            }
        }

        // The message methods a type declares (any visibility, found on it or its base classes), cached per type.
        internal sealed class Messages
        {
            private static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            private static readonly Dictionary<(Type, string, int), MethodInfo> s_methods = new Dictionary<(Type, string, int), MethodInfo>();

            public MethodInfo Awake, OnEnable, OnDisable, Start, Update, FixedUpdate, LateUpdate, OnDestroy;
            public bool PerFrame;
            public int Order;

            public static Messages For(Type type)
            {
                lock (s_cache)
                {
                    if (s_cache.TryGetValue(type, out Messages m))
                    {
                        return m;
                    }
                }
                var found = new Messages
                {
                    Awake = FindMethod(type, "Awake", 0),
                    OnEnable = FindMethod(type, "OnEnable", 0),
                    OnDisable = FindMethod(type, "OnDisable", 0),
                    Start = FindMethod(type, "Start", 0),
                    Update = FindMethod(type, "Update", 0),
                    FixedUpdate = FindMethod(type, "FixedUpdate", 0),
                    LateUpdate = FindMethod(type, "LateUpdate", 0),
                    OnDestroy = FindMethod(type, "OnDestroy", 0),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
                };
                found.PerFrame = found.Update != null || found.FixedUpdate != null || found.LateUpdate != null;
                lock (s_cache)
                {
                    s_cache[type] = found;
                }
                return found;
            }

            public static MethodInfo FindMethod(Type type, string name, int parameterCount)
            {
                var key = (type, name, parameterCount);
                lock (s_methods)
                {
                    if (s_methods.TryGetValue(key, out MethodInfo cached))
                    {
                        return cached;
                    }
                }
                MethodInfo result = null;
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                for (Type t = type; t != null && t != typeof(Object) && result == null; t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(flags))
                    {
                        if (mi.Name == name && mi.GetParameters().Length == parameterCount && !mi.IsGenericMethodDefinition)
                        {
                            result = mi;
                            break;
                        }
                    }
                }
                lock (s_methods)
                {
                    s_methods[key] = result;
                }
                return result;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_root;
        internal string m_methodName;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> m_waiters = new List<Coroutine>();
        internal Coroutine m_waitingOn;
        internal WaitKind m_wait;
        internal int m_mark;
        internal double m_until;
        internal bool m_done;

        internal Coroutine()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private double m_waitUntil = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_waitUntil < 0)
                {
                    m_waitUntil = Time.s_unscaledTime + waitTime;
                }
                bool waiting = Time.s_unscaledTime < m_waitUntil - 1e-5;
                if (!waiting)
                {
                    Reset();
                }
                return waiting;
            }
        }

        public override void Reset() => m_waitUntil = -1;
    }
}
