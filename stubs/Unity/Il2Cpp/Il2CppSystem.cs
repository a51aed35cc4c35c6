// Stand-in for Il2CppSystem (the game's IL2CPP corlib as the interop exposes it): only the
// members the plug-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object()
        {
        }

        public Object(IntPtr pointer) : base(pointer)
        {
        }

        public virtual string ToString(string format) => ToString();

        /// <summary>The IL2CPP type of the object itself, not of the wrapper that holds it.</summary>
        public Type GetIl2CppType() => Type.Wrap(Owner.GetType());
    }

    public class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Wrapped = new Dictionary<System.Type, Type>();

        public System.Type ManagedType;

        public Type(IntPtr pointer) : base(pointer)
        {
        }

        private Type(System.Type type)
        {
            ManagedType = type;
        }

        public string Name => ManagedType.Name;

        public string FullName => ManagedType.FullName;

        internal static Type Wrap(System.Type type)
        {
            if (type == null) return null;
            lock (Wrapped)
            {
                if (!Wrapped.TryGetValue(type, out var t)) Wrapped[type] = t = new Type(type);
                return t;
            }
        }

        public override string ToString() => ManagedType.FullName;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>An IL2CPP list: the items live in one shared managed list.</summary>
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public List()
        {
        }

        /// <summary>
        /// A list made from a pointer starts empty here; the interop's list wraps the IL2CPP list
        /// found at that pointer.
        /// </summary>
        public List(IntPtr pointer) : base(pointer)
        {
        }

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public bool Remove(T item) => _items.Remove(item);

        public void RemoveAt(int index) => _items.RemoveAt(index);

        public bool Contains(T item) => _items.Contains(item);

        public int IndexOf(T item) => _items.IndexOf(item);

        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
