// Stand-in for UnityEngine.Events (UnityEvent, UnityAction): not Unity; runtime listeners only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        /// <summary>
        /// Unity's UnityEvent also offers RemoveListener and RemoveAllListeners; this one has
        /// neither, so listeners added here are never removed.
        /// </summary>
        public void AddListener(UnityAction call) => listeners.Add(call);

        /// <summary>A listener's exception is logged and the others still run, as in Unity.</summary>
        public void Invoke()
        {
            foreach (var l in listeners.ToList())
            {
                try { l(); }
                catch (Exception ex) { StandIn.Host.ReportException(ex); }
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (var l in listeners.ToList())
            {
                try { l(arg0); }
                catch (Exception ex) { StandIn.Host.ReportException(ex); }
            }
        }
    }
}
