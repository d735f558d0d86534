// Stand-in for the Unity engine: the frame loop a host (the start program, the test runner) drives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>
        /// Each RunFrame hands this fixed 1/30 s to Time.Advance, whatever the real elapsed time;
        /// in Unity the frame length follows real time.
        /// </summary>
        private const float FrameTime = 1f / 30f;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static bool building;
        internal static int frameCount;
        internal static bool inFrame;
        internal static bool endOfFrameRunning;
        private static ExceptionDispatchInfo frameError;

        // One frame: Start for new behaviours, Update, coroutines and Invokes, LateUpdate, triggers,
        // end-of-frame coroutines, then the deferred Destroys. An exception from game code is rethrown at the end.
        public static void RunFrame()
        {
            frameCount++;
            Time.Advance(FrameTime);
            inFrame = true;
            try
            {
                SceneManagement.SceneManager.LoadPendingScene();
                var frame = behaviours.ToArray();
                foreach (var behaviour in frame)
                {
                    if (Ready(behaviour) && !behaviour.started)
                    {
                        behaviour.started = true;
                        Call(behaviour, behaviour.startMessage);
                    }
                }
                foreach (var behaviour in frame)
                {
                    if (Ready(behaviour) && behaviour.started)
                    {
                        Call(behaviour, behaviour.updateMessage);
                    }
                }
                StepCoroutines(false);
                foreach (var invocation in invokes.ToArray())
                {
                    if (invocation.owner.destroyed)
                    {
                        invokes.Remove(invocation);
                    }
                    else if (Time.clock >= invocation.time)
                    {
                        invokes.Remove(invocation);
                        Call(invocation.owner, invocation.method);
                    }
                }
                foreach (var behaviour in frame)
                {
                    if (Ready(behaviour) && behaviour.started)
                    {
                        Call(behaviour, behaviour.lateUpdateMessage);
                    }
                }
                Triggers.Check();
                endOfFrameRunning = true;
                StepCoroutines(true);
                FlushDestroys();
            }
            finally
            {
                inFrame = false;
                endOfFrameRunning = false;
            }
            var error = frameError;
            frameError = null;
            error?.Throw();
        }

        private static bool Ready(MonoBehaviour behaviour) =>
            !behaviour.destroyed && behaviour.awoken && behaviour.enabled && behaviour.gameObject.activeInHierarchy;

        // a message sent inside the frame: the frame goes on, the first exception is rethrown at its end
        internal static void Call(Object target, MethodInfo method, params object[] args)
        {
            if (method != null)
            {
                Call(target, () => Messages.Invoke(method, target, args));
            }
        }

        internal static void Call(Object target, Action message)
        {
            if (message == null || target.destroyed)
            {
                return;
            }
            try
            {
                message();
            }
            catch (Exception e)
            {
                Fail(e);
            }
        }

        /// <summary>
        /// Only the first exception of a frame is kept, and RunFrame rethrows it; later ones are
        /// only logged. Unity just logs every exception from a message and keeps running.
        /// </summary>
        private static void Fail(Exception e)
        {
            if (frameError == null)
            {
                frameError = ExceptionDispatchInfo.Capture(e);
            }
            else
            {
                Debug.LogError(e);
            }
        }

        private static void StepCoroutines(bool endOfFrame)
        {
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.done)
                {
                    continue;
                }
                if (coroutine.owner.destroyed || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    coroutine.done = true;
                    continue;
                }
                if (coroutine.Due(endOfFrame))
                {
                    try
                    {
                        coroutine.Step();
                    }
                    catch (Exception e)
                    {
                        coroutine.done = true;
                        Fail(e);
                    }
                }
            }
            coroutines.RemoveAll(c => c.done);
        }

        internal static void Register(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                behaviour.startMessage = Messages.Bind(behaviour, "Start");
                behaviour.updateMessage = Messages.Bind(behaviour, "Update");
                behaviour.lateUpdateMessage = Messages.Bind(behaviour, "LateUpdate");
                behaviours.Add(behaviour);
            }
            else if (component is Collider collider)
            {
                colliders.Add(collider);
            }
        }

        internal static void Awake(Component component)
        {
            if (component.awoken || component.destroyed)
            {
                return;
            }
            component.awoken = true;
            if (component is MonoBehaviour)
            {
                Messages.Send(component, "Awake");
            }
        }

        // Awake for the components of an object that became active in the hierarchy, and for its active children
        internal static void AwakeHierarchy(GameObject gameObject)
        {
            if (building)
            {
                return;
            }
            foreach (var component in gameObject.components.ToArray())
            {
                Awake(component);
            }
            foreach (var child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    AwakeHierarchy(child.gameObject);
                }
            }
        }

        // after a scene builder: Awake for all active behaviours in creation order, then Start for them
        internal static void AwakeAndStartAll()
        {
            for (var i = 0; i < behaviours.Count; i++)
            {
                if (!behaviours[i].destroyed && behaviours[i].gameObject.activeInHierarchy)
                {
                    Awake(behaviours[i]);
                }
            }
            foreach (var behaviour in behaviours.ToArray())
            {
                if (Ready(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    // Start is called directly here, not through Call, so an exception from one
                    // Start escapes at once and the remaining Starts are skipped; Unity would log
                    // it and go on.
                    behaviour.startMessage?.Invoke();
                }
            }
        }

        internal static void FlushDestroys()
        {
            while (pendingDestroys.Count > 0)
            {
                var batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (var obj in batch)
                {
                    DestroyNow(obj);
                }
            }
            Sweep();
        }

        internal static void DestroyNow(Object obj)
        {
            obj.destroyPending = false;
            if (obj.destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject gameObject:
                    var all = new List<GameObject>();
                    Collect(gameObject, all);
                    foreach (var component in all.SelectMany(g => g.components).ToArray())
                    {
                        if (component.awoken)
                        {
                            Messages.Send(component, "OnDestroy");
                        }
                    }
                    foreach (var g in all)
                    {
                        g.destroyed = true;
                        g.components.ForEach(c => c.destroyed = true);
                    }
                    gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
                    gameObject.transform.parentTransform = null;
                    break;
                case Transform _:
                    // Unity does not destroy a Transform apart from its GameObject
                    break;
                case Component component:
                    if (component.awoken)
                    {
                        Messages.Send(component, "OnDestroy");
                    }
                    component.destroyed = true;
                    component.gameObject.components.Remove(component);
                    break;
                case ScriptableObject scriptableObject:
                    Messages.Send(scriptableObject, "OnDestroy");
                    scriptableObject.destroyed = true;
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
            if (!inFrame)
            {
                Sweep();
            }
        }

        private static void Collect(GameObject gameObject, List<GameObject> all)
        {
            all.Add(gameObject);
            foreach (var child in gameObject.transform.children)
            {
                Collect(child.gameObject, all);
            }
        }

        private static void Sweep()
        {
            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            colliders.RemoveAll(c => c.destroyed);
        }

        // the current scene's objects all go (OnDestroy called), with their coroutines and Invokes
        internal static void DestroyScene()
        {
            FlushDestroys();
            foreach (var gameObject in gameObjects.ToArray())
            {
                if (!gameObject.destroyed && gameObject.transform.parentTransform == null)
                {
                    DestroyNow(gameObject);
                }
            }
            FlushDestroys();
            coroutines.Clear();
            invokes.Clear();
            Triggers.Clear();
        }

        internal sealed class Invocation
        {
            internal readonly MonoBehaviour owner;
            internal readonly MethodInfo method;
            internal readonly double time;

            internal Invocation(MonoBehaviour owner, MethodInfo method, double time)
            {
                this.owner = owner;
                this.method = method;
                this.time = time;
            }
        }
    }

    // Unity messages: found by name on the runtime type and its base classes, private ones too; only the most derived is called
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name, Type[] parameters)
        {
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == name && !m.IsGenericMethodDefinition && !m.IsAbstract &&
                                         m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters));
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        private static MethodInfo Cached(Type type, string name)
        {
            if (!cache.TryGetValue((type, name), out var method))
            {
                cache[(type, name)] = method = Find(type, name, Type.EmptyTypes);
            }
            return method;
        }

        internal static void Send(Object target, string name) => Invoke(Cached(target.GetType(), name), target);

        internal static Action Bind(Object target, string name)
        {
            var method = Cached(target.GetType(), name);
            if (method == null)
            {
                return null;
            }
            // A message written as an iterator, such as an IEnumerator Start, is only called here
            // and its enumerator dropped, so none of its body runs; Unity runs it as a coroutine.
            return method.ReturnType == typeof(void) ? (Action)method.CreateDelegate(typeof(Action), target) : () => Invoke(method, target);
        }

        internal static object Invoke(MethodInfo method, object target, params object[] args) =>
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args.Length == 0 ? null : args, null);
    }
}
