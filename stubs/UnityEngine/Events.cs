// Stand-in for the Unity engine: UnityEvent / UnityAction. UnityEvent.Invoke calls each listener
// through InvokableCall.Invoke(), which holds the listener delegate in a private field (the mod
// patches that method and reads the field by reflection).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class InvokableCall
    {
        private readonly UnityAction m_Delegate;
        public InvokableCall(UnityAction action) { m_Delegate = action; }
        internal bool Holds(UnityAction action) => m_Delegate == action;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Invoke() => m_Delegate?.Invoke();
    }

    public class InvokableCall<T1>
    {
        private readonly UnityAction<T1> m_Delegate;
        public InvokableCall(UnityAction<T1> action) { m_Delegate = action; }
        internal bool Holds(UnityAction<T1> action) => m_Delegate == action;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Invoke(T1 arg0) => m_Delegate?.Invoke(arg0);
    }

    public class UnityEvent
    {
        readonly List<InvokableCall> m_Calls = new List<InvokableCall>();
        public void AddListener(UnityAction call) => m_Calls.Add(new InvokableCall(call));
        public void RemoveListener(UnityAction call) => m_Calls.RemoveAll(c => c.Holds(call));
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c.Invoke(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<InvokableCall<T0>> m_Calls = new List<InvokableCall<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(new InvokableCall<T0>(call));
        public void RemoveListener(UnityAction<T0> call) => m_Calls.RemoveAll(c => c.Holds(call));
        public void Invoke(T0 arg0) { foreach (var c in m_Calls.ToArray()) c.Invoke(arg0); }
    }
}
