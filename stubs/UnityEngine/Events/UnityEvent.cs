// Engine stand-in: UnityEvent and UnityAction; listeners added from code are really called, in the order added.
// They belong to the event object itself: a copy made by Instantiate starts without them, as in the engine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        static readonly ConditionalWeakTable<UnityEventBase, List<Delegate>> s_Listeners = new ConditionalWeakTable<UnityEventBase, List<Delegate>>();

        List<Delegate> m_Listeners => s_Listeners.GetValue(this, _ => new List<Delegate>());

        protected void AddDelegate(Delegate call)
        {
            if (call != null) m_Listeners.Add(call);
        }

        protected void RemoveDelegate(Delegate call) => m_Listeners.Remove(call);

        public void RemoveAllListeners() => m_Listeners.Clear();

        public int GetPersistentEventCount() => 0;

        // A copy, so that a listener may add or remove listeners while the event runs.
        protected Delegate[] Listeners() => m_Listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);

        public void Invoke()
        {
            foreach (Delegate d in Listeners()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Listeners()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
