// Stand-in for the Unity engine: UnityEvent and UnityAction; Invoke runs the listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Holds only listeners added in code; Unity events also call persistent listeners set up
        /// in the Inspector, and this stub has none of those.
        /// </summary>
        private readonly List<Delegate> listeners = new List<Delegate>();

        internal void Add(Delegate listener) => listeners.Add(listener);

        internal void Remove(Delegate listener) => listeners.Remove(listener);

        internal Delegate[] Listeners => listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in Listeners)
            {
                listener();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);

        public void RemoveListener(UnityAction<T0> call) => Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in Listeners)
            {
                listener(arg0);
            }
        }
    }
}
