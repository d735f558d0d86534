// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour with coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() => (T)(object)InChildren(gameObject, typeof(T)).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentTransform)
            {
                var found = t.gameObject.GetComponent(typeof(T));
                if (found != null)
                {
                    return (T)(object)found;
                }
            }
            return default;
        }

        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>() => InChildren(gameObject, typeof(T)).Cast<T>().ToArray();

        // the object itself, then its active children depth first
        private static IEnumerable<Component> InChildren(GameObject gameObject, Type type)
        {
            foreach (var component in gameObject.components.Where(type.IsInstanceOfType).ToArray())
            {
                yield return component;
            }
            foreach (var child in gameObject.transform.children.ToArray())
            {
                if (!child.gameObject.activeSelf)
                {
                    continue;
                }
                foreach (var component in InChildren(child.gameObject, type))
                {
                    yield return component;
                }
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled here only stores the flag; Unity also sends OnEnable or OnDisable when
        /// it changes, and nothing in this stub does.
        /// </summary>
        [field: SerializeField]
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal Action startMessage;
        internal Action updateMessage;
        internal Action lateUpdateMessage;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public Coroutine StartCoroutine(string methodName)
        {
            var method = Messages.Find(GetType(), methodName, Type.EmptyTypes);
            return StartCoroutine((IEnumerator)Messages.Invoke(method, this));
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var coroutine in Engine.coroutines.Where(c => c.root == routine))
            {
                coroutine.done = true;
            }
        }

        public void Invoke(string methodName, float time)
        {
            var method = Messages.Find(GetType(), methodName, Type.EmptyTypes);
            // A methodName that matches no parameterless method is still queued, with a null
            // method, and is later skipped without a word; Unity logs an error that the method
            // couldn't be called.
            Engine.invokes.Add(new Engine.Invocation(this, method, Time.clock + time));
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        private object waitingFor;
        private int yieldFrame;
        private bool endOfThisFrame;
        private double until;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            this.owner = owner;
            this.root = root;
            stack.Push(root);
        }

        // true when the coroutine may continue in this phase of the frame
        internal bool Due(bool endOfFrame)
        {
            if (waitingFor is WaitForEndOfFrame)
            {
                return endOfFrame && (Engine.frameCount > yieldFrame || endOfThisFrame);
            }
            if (endOfFrame || Engine.frameCount <= yieldFrame)
            {
                return false;
            }
            // Any other yielded value, a Coroutine included, resumes on the next frame; Unity
            // waits until a yielded Coroutine has finished.
            return !(waitingFor is WaitForSeconds) || Time.clock >= until;
        }

        // runs the coroutine to its next yield (nested enumerators run as part of it)
        internal void Step()
        {
            while (true)
            {
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingFor = top.Current;
                yieldFrame = Engine.frameCount;
                endOfThisFrame = Engine.inFrame && !Engine.endOfFrameRunning;
                if (waitingFor is WaitForSeconds wait)
                {
                    until = Time.clock + wait.seconds;
                }
                return;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
