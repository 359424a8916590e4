// Stand-in for UnityEngine.Events, used only to build and run this repo here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    // Listeners run in the order added; an exception from a listener reaches the caller of Invoke.
    public abstract class UnityEventBase
    {
        /// <summary>
        /// Only runtime listeners are kept in this stub. Unity's UnityEventBase also holds
        /// persistent listeners set in the Inspector and offers RemoveAllListeners, and this stub
        /// has neither.
        /// </summary>
        private protected readonly List<Delegate> calls = new();
        private protected void Add(Delegate call) { if (call != null) calls.Add(call); }
        private protected void Remove(Delegate call) => calls.RemoveAll(c => c.Equals(call));
    }
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction c in calls.ToArray()) c(); }
    }
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in calls.ToArray()) c(arg0); }
    }
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in calls.ToArray()) c(arg0, arg1); }
    }
}
