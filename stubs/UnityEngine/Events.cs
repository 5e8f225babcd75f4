// Stand-in for the Unity engine: UnityEvent / UnityAction. UnityEvent.Invoke calls each listener
// through InvokableCall.Invoke(), which holds the listener delegate in a private field (the mod
// patches that method and reads the field by reflection).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class InvokableCall
    {
        private readonly UnityAction m_Delegate;
        public InvokableCall(UnityAction action) { m_Delegate = action; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Invoke() => m_Delegate?.Invoke();
    }

    public class UnityEvent
    {
        readonly List<InvokableCall> m_Calls = new List<InvokableCall>();
        public void AddListener(UnityAction call) => m_Calls.Add(new InvokableCall(call));
        public void Invoke() { foreach (var c in m_Calls.ToArray()) c.Invoke(); }
    }
}
