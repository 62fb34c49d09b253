// Stand-in for Unity's player loop: lifecycle messages, coroutines, Invoke timers, deferred Destroy and quitting.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine.StandIn
{
    /// <summary>Runs frames; the player and the tests share it.</summary>
    public static class Loop
    {
        internal static event Action FrameStarted;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<(MonoBehaviour owner, string method, float at)> timers = new List<(MonoBehaviour, string, float)>();
        static readonly List<Object> doomed = new List<Object>();
        static bool inEndOfFrame;

        public static bool QuitRequested { get; private set; }
        public static bool HasQuit { get; private set; }

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] methods of the given assemblies, as the player does at start.</summary>
        public static void Boot(params Assembly[] assemblies)
        {
            var methods = new List<(RuntimeInitializeLoadType type, MethodInfo method)>();
            foreach (var asm in assemblies)
                foreach (var t in asm.GetTypes())
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is RuntimeInitializeOnLoadMethodAttribute a) methods.Add((a.loadType, m));
            var order = new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded, RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad };
            foreach (var phase in order)
                foreach (var (type, method) in methods)
                    if (type == phase) Safe(() => method.Invoke(null, null));
        }

        /// <summary>Runs frames on the wall clock, paced to Application.targetFrameRate (60 when -1), until Application.Quit.</summary>
        public static int Run()
        {
            var clock = Stopwatch.StartNew();
            double last = clock.Elapsed.TotalSeconds - 1.0 / 60;
            while (!HasQuit)
            {
                double start = clock.Elapsed.TotalSeconds;
                Step((float)(start - last));
                last = start;
                // A value of -1 paces frames at a fixed 60 per second here, while in Unity -1
                // means the platform's default rate.
                int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
                double wait = start + 1.0 / fps - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            return 0;
        }

        /// <summary>Runs one frame whose step is dt seconds of unscaled time.</summary>
        public static void Step(float dt)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = Math.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;
            Safe(() => FrameStarted?.Invoke());
            RunStarts();
            // Each frame runs only Update and LateUpdate; unlike Unity, this loop never calls
            // FixedUpdate and has no physics step.
            int count = behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                var mb = behaviours[i];
                if (mb.update != null && mb.started && mb.isActiveAndEnabled) Safe(mb.update);
            }
            RunRoutines(false);
            RunTimers();
            count = behaviours.Count;
            for (int i = 0; i < count; i++)
            {
                var mb = behaviours[i];
                if (mb.lateUpdate != null && mb.started && mb.isActiveAndEnabled) Safe(mb.lateUpdate);
            }
            inEndOfFrame = true;
            RunRoutines(true);
            inEndOfFrame = false;
            RunDestroys();
            behaviours.RemoveAll(b => b.IsDestroyed);
            GameObject.All.RemoveAll(g => g.IsDestroyed);
            if (QuitRequested && !HasQuit)
            {
                foreach (var mb in behaviours.ToArray()) if (mb.awoken) Call(mb, "OnApplicationQuit");
                HasQuit = true;
            }
        }

        internal static void RequestQuit() => QuitRequested = true;

        static void RunStarts()
        {
            for (bool any = true; any;)
            {
                any = false;
                foreach (var mb in behaviours.ToArray())
                {
                    if (mb.started || !mb.isActiveAndEnabled) continue;
                    mb.started = any = true;
                    var start = Messages.Find(mb.GetType(), "Start");
                    if (start == null) continue;
                    if (typeof(IEnumerator).IsAssignableFrom(start.ReturnType))
                        Safe(() => StartCoroutine(mb, (IEnumerator)start.Invoke(mb, null)));
                    else Call(mb, "Start");
                }
            }
        }

        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            mb.update = Messages.Bind(mb, "Update");
            mb.lateUpdate = Messages.Bind(mb, "LateUpdate");
            if (!mb.gameObject.activeInHierarchy) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.IsDestroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.IsDestroyed) continue;
                if (nowActive)
                {
                    if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                    if (mb.enabled && !mb.IsDestroyed) Call(mb, "OnEnable");
                }
                else if (mb.awoken && mb.enabled) Call(mb, "OnDisable");
            }
            foreach (var child in go.transform.Children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (b is MonoBehaviour mb && mb.awoken) Call(mb, enabled ? "OnEnable" : "OnDisable");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var r = new Routine { owner = owner };
            r.stack.Push(routine);
            if (Advance(r)) routines.Add(r);
            return r.handle;
        }

        /// <summary>Runs the routine until it yields; false when it has ended.</summary>
        static bool Advance(Routine r)
        {
            while (r.stack.Count > 0)
            {
                var top = r.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!moved) { r.stack.Pop(); continue; }
                r.Wait(top.Current);
                if (top.Current is IEnumerator nested) { r.stack.Push(nested); continue; }
                return true;
            }
            r.handle.done = true;
            return false;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (var r in routines.ToArray())
            {
                if (r.handle.done) continue;
                if (!r.owner || !r.owner.gameObject.activeInHierarchy) { r.handle.done = true; continue; }
                if (r.endOfFrame != endOfFrame || !r.Ready()) continue;
                Advance(r);
            }
            routines.RemoveAll(r => r.handle.done);
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) => timers.Add((owner, method, Time.time + time));

        static void RunTimers()
        {
            var due = timers.Where(t => t.at <= Time.time).ToList();
            timers.RemoveAll(t => t.at <= Time.time);
            foreach (var (owner, method, _) in due)
                if (owner) Call(owner, method);
        }

        internal static void ScheduleDestroy(Object obj)
        {
            if (obj) doomed.Add(obj);
        }

        static void RunDestroys()
        {
            while (doomed.Count > 0)
            {
                var due = doomed.ToArray();
                doomed.Clear();
                foreach (var obj in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform _: Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c, c.gameObject.activeInHierarchy); break;
                default: obj.IsDestroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            bool active = go.activeInHierarchy;
            foreach (var child in go.transform.Children.ToArray()) if (child) DestroyGameObject(child.gameObject);
            foreach (var c in go.Components.ToArray()) DestroyComponent(c, active);
            go.transform.Detach();
            go.transform.IsDestroyed = true;
            go.IsDestroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c.IsDestroyed) return;
            if (c is MonoBehaviour mb && mb.awoken)
            {
                if (active && mb.enabled) Call(mb, "OnDisable");
                Call(mb, "OnDestroy");
            }
            Safe(c.OnStandInDestroyed);
            c.IsDestroyed = true;
            if (!(c is Transform)) c.gameObject.Components.Remove(c);
        }

        /// <summary>Calls the script's parameterless method of that name, if it has one; false when it has none.</summary>
        internal static bool Call(MonoBehaviour mb, string message)
        {
            var m = Messages.Find(mb.GetType(), message);
            if (m == null) return false;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        static void Safe(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        sealed class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public readonly Coroutine handle = new Coroutine();
            public bool endOfFrame;
            int frame;
            float resumeAt;
            bool unscaled;
            Coroutine awaited;

            public void Wait(object yielded)
            {
                frame = Time.frameCount;
                endOfFrame = yielded is WaitForEndOfFrame;
                if (endOfFrame && inEndOfFrame) endOfFrame = false;
                awaited = yielded as Coroutine;
                unscaled = yielded is WaitForSecondsRealtime;
                // Any yielded value other than WaitForSeconds, WaitForSecondsRealtime,
                // WaitForEndOfFrame, a Coroutine or a nested IEnumerator resumes on the next
                // frame, even where Unity would wait longer.
                resumeAt = yielded switch
                {
                    WaitForSeconds w => Time.time + w.seconds,
                    WaitForSecondsRealtime w => Time.unscaledTime + w.seconds,
                    _ => 0f
                };
            }

            public bool Ready()
            {
                if (endOfFrame) return true;
                if (Time.frameCount <= frame) return false;
                if (awaited != null) return awaited.done;
                return (unscaled ? Time.unscaledTime : Time.time) >= resumeAt;
            }
        }
    }

    /// <summary>Finds the message methods (Awake, Update, ...) that scripts declare, private ones included.</summary>
    static class Messages
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> cache = new ConcurrentDictionary<(Type, string), MethodInfo>();

        public static MethodInfo Find(Type type, string name) => cache.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });

        public static Action Bind(MonoBehaviour mb, string name)
        {
            var m = Find(mb.GetType(), name);
            return m != null && m.ReturnType == typeof(void) ? (Action)Delegate.CreateDelegate(typeof(Action), mb, m) : null;
        }
    }
}
