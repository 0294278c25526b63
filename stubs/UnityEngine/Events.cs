// Stand-in for UnityEngine.Events: UnityEvent invokes its listeners in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public abstract partial class UnityEventBase
    {
    }

    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        /// <summary>
        /// Holds runtime listeners only; Unity's UnityEvent also invokes persistent calls set in
        /// the Inspector.
        /// </summary>
        [NonSerialized] List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }
}
