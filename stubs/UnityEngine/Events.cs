// Stand-in for the Unity engine: UnityEngine.Events (UnityAction delegates and UnityEvent, which calls its listeners in order on Invoke).
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>
    /// This class keeps runtime listeners only, and the same holds for the generic versions below.
    /// Unlike Unity's UnityEvent, it has no RemoveListener and no persistent listeners set in the
    /// Inspector.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray()) a();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> a in m_listeners.ToArray()) a(arg0);
        }
    }

    public class UnityEvent<T0, T1>
    {
        private readonly List<UnityAction<T0, T1>> m_listeners = new List<UnityAction<T0, T1>>();

        public void AddListener(UnityAction<T0, T1> call) => m_listeners.Add(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke(T0 arg0, T1 arg1)
        {
            foreach (UnityAction<T0, T1> a in m_listeners.ToArray()) a(arg0, arg1);
        }
    }
}
