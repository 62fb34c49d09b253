// Stand-in for Unity's UnityEvent family: listener lists invoked in the order they were added.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal abstract void ClearListeners();
        public void RemoveAllListeners() => ClearListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call) { if (call != null) calls.Add(call); }
        internal override void ClearListeners() => calls.Clear();
        // A listener added or removed during Invoke takes effect from the next Invoke.
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { if (call != null) calls.Add(call); }
        internal override void ClearListeners() => calls.Clear();
        internal void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}
