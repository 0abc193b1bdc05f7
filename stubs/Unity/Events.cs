// Stand-in for the Unity engine (UnityEngine.Events): plain listener lists; not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] internal List<Delegate> calls = new List<Delegate>();
        protected void Add(Delegate d) { if (d != null) calls.Add(d); }
        protected void Remove(Delegate d) { int i = calls.FindLastIndex(c => c.Equals(d)); if (i >= 0) calls.RemoveAt(i); }
        public void RemoveAllListeners() => calls.Clear();
        internal int ListenerCount => calls.Count;
        protected IEnumerable<Delegate> Snapshot() => calls.ToArray();
        // Instantiate copies an event with the listeners it holds; a listener bound to an object inside the
        // copied hierarchy is bound to that object's copy, as a prefab's persistent listener would be.
        internal void CopyFrom(UnityEventBase src, Dictionary<object, object> map)
        {
            calls = new List<Delegate>();
            foreach (var d in src.calls)
                calls.Add(d.Target is Object o && map.TryGetValue(o, out var copy) && !d.Method.IsStatic
                    ? Delegate.CreateDelegate(d.GetType(), copy, d.Method) : d);
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction d in Snapshot()) d(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> d in Snapshot()) d(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> d in Snapshot()) d(arg0, arg1); }
    }
}
