// Stand-in host (not Unity): the scene, the player loop and its clock. One Step() is one fixed step and one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Engine
    {
        static readonly List<Component> components = new List<Component>();
        static readonly List<(Object target, double due)> pendingDestroys = new List<(Object, double)>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<Coroutine, object> waits = new Dictionary<Coroutine, object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        public static double Clock { get; private set; }
        public static int Frame { get; private set; }
        /// Raised once each fixed step, after the FixedUpdate messages: host systems tick here.
        public static event Action OnFixedStep;
        /// Raised once each frame, after the Update messages.
        public static event Action OnFrame;
        /// Every printed line, without its time.
        public static event Action<string> Logged;

        public static void Log(string message)
        {
            Console.WriteLine($"[{Clock:0.00}] {message}");
            Logged?.Invoke(message);
        }

        public static bool InScene(GameObject gameObject) => gameObject.transform.root.gameObject.inScene;

        /// A new empty object that is not in the scene, as a prefab is.
        public static GameObject NewPrefab(string name) => new GameObject(name, typeof(Transform), true);

        /// A copy of a hierarchy as Instantiate makes it, but kept out of the scene (a prefab).
        public static GameObject ClonePrefab(GameObject original, string name)
        {
            var copy = (GameObject)Cloner.CopyHierarchy(original, inScene: false)[original];
            copy.name = name;
            return copy;
        }

        internal static void Register(Component component) => components.Add(component);

        public static IEnumerable<Component> LiveComponents() =>
            components.Where(c => !c.destroyed && c.owner.Live).ToArray();

        internal static void Sync(GameObject gameObject)
        {
            foreach (GameObject g in gameObject.Subtree(true).ToArray())
                foreach (Component c in g.components.ToArray()) Sync(c);
        }

        internal static void Sync(Component c)
        {
            if (c.destroyed || c is Transform) return;
            bool live = c.owner.Live;
            if (live && !c.awoken)
            {
                c.awoken = true;
                Call(c, "Awake");
            }
            bool enable = live && !c.destroyed && (!(c is Behaviour b) || b.enabled);
            if (enable == c.enabledNow) return;
            c.enabledNow = enable;
            Call(c, enable ? "OnEnable" : "OnDisable");
            // Disabling a behaviour ends its coroutines here, just as deactivating its object
            // does. In Unity, setting enabled to false leaves the behaviour's coroutines running,
            // and only deactivating or destroying the object stops them.
            if (!enable) coroutines.RemoveAll(r => r.owner == c);
        }

        internal static void ScheduleDestroy(Object target, float delay) => pendingDestroys.Add((target, Clock + delay));

        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            switch (target)
            {
                case GameObject g:
                    foreach (GameObject part in g.Subtree(true).Reverse().ToArray())
                    {
                        foreach (Component c in part.components.ToArray()) Retire(c);
                        part.destroyed = true;
                    }
                    g.transform.AttachTo(null);
                    break;
                case Transform _:
                    // Destroying a Transform takes its whole object down here. Unity refuses to
                    // destroy a Transform and logs an error instead.
                    DestroyNow(((Component)target).gameObject);
                    break;
                case Component c:
                    Retire(c);
                    c.owner.components.Remove(c);
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        static void Retire(Component c)
        {
            if (c.destroyed) return;
            if (c.enabledNow)
            {
                c.enabledNow = false;
                Call(c, "OnDisable");
            }
            if (c.awoken) Call(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
            coroutines.RemoveAll(r => r.owner == c);
        }

        /// Destroys every object in the scene at once and forgets what was pending.
        public static void Reset()
        {
            foreach (GameObject root in components.Where(c => !c.destroyed && c.owner.inScene && c.owner.transform.parent == null)
                         .Select(c => c.owner).Distinct().ToArray())
                DestroyNow(root);
            pendingDestroys.Clear();
            coroutines.Clear();
            waits.Clear();
        }

        public static void Step()
        {
            // Each call is exactly one fixed step and one frame, so FixedUpdate and Update always
            // alternate one for one. In Unity a frame can hold zero, one or several fixed steps.
            Clock += Time.fixedDeltaTime;
            Frame++;
            // As Unity does, every Start pending from the last frame runs before this frame's first FixedUpdate; the
            // pass that Broadcast makes next starts what those Starts added.
            StartPending();
            Broadcast("FixedUpdate");
            OnFixedStep?.Invoke();
            Resume(w => w is WaitForFixedUpdate);
            Broadcast("Update");
            OnFrame?.Invoke();
            Resume(w => w == null || w is WaitForSeconds s && Clock >= s.seconds - 1e-9 || w is Coroutine c && c.done);
            Broadcast("LateUpdate");
            Resume(w => w is WaitForEndOfFrame);
            foreach (var (target, due) in pendingDestroys.ToArray())
                if (due <= Clock + 1e-9)
                {
                    pendingDestroys.Remove((target, due));
                    DestroyNow(target);
                }
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
            return order;
        }

        /// Runs every pending Start, in execution order.
        public static void StartPending()
        {
            foreach (Component c in components.Where(c => !c.destroyed && c.enabledNow && !c.started).OrderBy(c => Order(c.GetType())).ToArray())
                if (!c.destroyed && c.enabledNow && !c.started) { c.started = true; Call(c, "Start"); }
        }

        static void Broadcast(string message)
        {
            // As in Unity, every pending Start runs before the first message of the phase (a body spawned since the
            // last step has its stats before an AI or an attack reads them).
            StartPending();
            foreach (Component c in components.Where(c => !c.destroyed && c.enabledNow).OrderBy(c => Order(c.GetType())).ToArray())
            {
                if (c.destroyed || !c.enabledNow) continue;
                if (!c.started)
                {
                    c.started = true;
                    Call(c, "Start");
                    if (c.destroyed || !c.enabledNow) continue;
                }
                Call(c, message);
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var method)) return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }

        static void Call(Component c, string message)
        {
            MethodInfo method = Find(c.GetType(), message);
            if (method == null) return;
            try
            {
                object result = method.Invoke(c, null);
                if (result is IEnumerator routine && c is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException error) { Report(error.InnerException); }
        }

        /// Prints an exception as Unity logs one, and the loop goes on.
        public static void Report(Exception error) => Log($"{error.GetType().FullName}: {error.Message}\n{error.StackTrace}");

        /// <summary>
        /// This starts the routine even when its owner is inactive or disabled, and later steps
        /// keep resuming it. Unity refuses to start a coroutine on an inactive object and logs an
        /// error.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine, owner = owner };
            Advance(coroutine);
            return coroutine;
        }

        static void Advance(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                {
                    coroutine.done = true;
                    coroutines.Remove(coroutine);
                    return;
                }
            }
            catch (Exception error)
            {
                coroutine.done = true;
                coroutines.Remove(coroutine);
                Report(error);
                return;
            }
            object current = coroutine.routine.Current;
            if (current is WaitForSeconds s) current = new WaitForSeconds((float)(Clock + s.seconds));
            if (current is IEnumerator nested) current = StartCoroutine(coroutine.owner, nested);
            waits[coroutine] = current;
            if (!coroutines.Contains(coroutine)) coroutines.Add(coroutine);
        }

        static void Resume(Func<object, bool> ready)
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (coroutines.Contains(coroutine) && ready(waits[coroutine])) Advance(coroutine);
        }
    }
}
