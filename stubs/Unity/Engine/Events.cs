// Stand-in for UnityEngine.Events as the interop exposes it: UnityAction delegates are IL2CPP
// delegate classes made from managed delegates, and UnityEvent keeps its listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    /// <summary>An IL2CPP delegate: holds the managed delegates it was made from, in order.</summary>
    public abstract class Il2CppDelegate : Il2CppSystem.Object
    {
        internal List<Delegate> Targets = new List<Delegate>();

        internal static T Combine<T>(T a, T b) where T : Il2CppDelegate, new()
        {
            if (a is null) return b;
            if (b is null) return a;
            var r = new T();
            r.Targets = a.Targets.Concat(b.Targets).ToList();
            return r;
        }

        /// <summary>
        /// Each target of b is taken out on its own, at its last place in a, even when those places
        /// are not next to each other. .NET delegate removal is different: it takes out b's whole
        /// list only where it appears as one unbroken run, and otherwise leaves a unchanged.
        /// </summary>
        internal static T Remove<T>(T a, T b) where T : Il2CppDelegate, new()
        {
            if (a is null || b is null) return a;
            var r = new T();
            r.Targets = a.Targets.ToList();
            foreach (var d in b.Targets)
            {
                int i = r.Targets.LastIndexOf(d);
                if (i >= 0) r.Targets.RemoveAt(i);
            }
            return r.Targets.Count == 0 ? null : r;
        }

        protected void Call(params object[] args)
        {
            foreach (Delegate d in Targets.ToList()) d.DynamicInvoke(args);
        }
    }

    public sealed class UnityAction : Il2CppDelegate
    {
        public UnityAction() { }
        public UnityAction(Action action) { Targets.Add(action); }
        public void Invoke() { foreach (Delegate d in Targets.ToList()) ((Action)d)(); }
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public static UnityAction Combine(UnityAction a, UnityAction b) => Combine<UnityAction>(a, b);
        public static UnityAction Remove(UnityAction a, UnityAction b) => Remove<UnityAction>(a, b);
        public static UnityAction operator +(UnityAction a, UnityAction b) => Combine(a, b);
        public static UnityAction operator -(UnityAction a, UnityAction b) => Remove(a, b);
    }

    public sealed class UnityAction<T0> : Il2CppDelegate
    {
        public UnityAction() { }
        public UnityAction(Action<T0> action) { Targets.Add(action); }
        public void Invoke(T0 a) { foreach (Delegate d in Targets.ToList()) ((Action<T0>)d)(a); }
        public static implicit operator UnityAction<T0>(Action<T0> action) => action == null ? null : new UnityAction<T0>(action);
        public static UnityAction<T0> Combine(UnityAction<T0> a, UnityAction<T0> b) => Combine<UnityAction<T0>>(a, b);
        public static UnityAction<T0> Remove(UnityAction<T0> a, UnityAction<T0> b) => Remove<UnityAction<T0>>(a, b);
        public static UnityAction<T0> operator +(UnityAction<T0> a, UnityAction<T0> b) => Combine(a, b);
        public static UnityAction<T0> operator -(UnityAction<T0> a, UnityAction<T0> b) => Remove(a, b);
    }

    public sealed class UnityAction<T0, T1> : Il2CppDelegate
    {
        public UnityAction() { }
        public UnityAction(Action<T0, T1> action) { Targets.Add(action); }
        public void Invoke(T0 a, T1 b) { foreach (Delegate d in Targets.ToList()) ((Action<T0, T1>)d)(a, b); }
        public static implicit operator UnityAction<T0, T1>(Action<T0, T1> action) => action == null ? null : new UnityAction<T0, T1>(action);
        public static UnityAction<T0, T1> Combine(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Combine<UnityAction<T0, T1>>(a, b);
        public static UnityAction<T0, T1> Remove(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Remove<UnityAction<T0, T1>>(a, b);
        public static UnityAction<T0, T1> operator +(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Combine(a, b);
        public static UnityAction<T0, T1> operator -(UnityAction<T0, T1> a, UnityAction<T0, T1> b) => Remove(a, b);
    }

    public class UnityEventBase : Il2CppSystem.Object
    {
        internal List<UnityAction> Listeners = new List<UnityAction>();

        public void RemoveAllListeners() => Listeners.Clear();

    }

    public class UnityEvent : UnityEventBase
    {
        public UnityEvent()
        {
        }

        /// <summary>
        /// The pointer is ignored here, so this builds a new event with no listeners, whereas the
        /// interop constructor wraps the existing native event.
        /// </summary>
        public UnityEvent(IntPtr pointer) : base()
        {
        }

        public void AddListener(UnityAction call)
        {
            if (call != null) Listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction l in Listeners.ToList()) l.Invoke();
        }
    }
}
