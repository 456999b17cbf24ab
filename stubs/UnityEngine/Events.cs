// Stand-in for UnityEngine.Events: UnityEvent invokes its listeners in order.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract class UnityEventBase
    {
        internal abstract UnityEventBase Copy();
    }

    /// <summary>
    /// Unlike Unity's UnityEvent, this stub has no RemoveListener, RemoveAllListeners or persistent
    /// inspector listeners.
    /// </summary>
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }

        internal override UnityEventBase Copy()
        {
            var e = (UnityEvent)System.Activator.CreateInstance(GetType());
            e._listeners.AddRange(_listeners);
            return e;
        }
    }
}
