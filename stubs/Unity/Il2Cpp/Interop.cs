// Stand-in for Il2CppInterop (Runtime, InteropTypes, Arrays, Injection, Attributes): only the
// members the plug-in calls. There is no IL2CPP runtime here: every wrapped object is a managed
// object that owns a small native block at its Pointer, where the game stand-in keeps the fields
// that the plug-in reads and writes raw (SysaRel.Fields). A wrapper made from a Pointer stands
// for the object that owns it, as under the real interop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public IntPtr Pointer { get; private set; }

        /// <summary>A new object: allocates its native block and owns it.</summary>
        public Il2CppObjectBase()
        {
            Pointer = Il2CppObjectPool.Allocate(this);
        }

        /// <summary>
        /// A wrapper of the object that owns the pointer: it shares that object's state (every
        /// instance field is copied from the owner, and the stand-ins keep mutable state in shared
        /// holders). A pointer that nobody owns yet (an injected type being created) makes this
        /// object its owner.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            Pointer = pointer;
            Il2CppObjectPool.Adopt(this, pointer);
        }

        /// <summary>
        /// Returns the very object that owns the pointer, or null when that object is not a T,
        /// where the interop checks the IL2CPP class and builds a new wrapper of T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return Il2CppObjectPool.Owner(Pointer) as T;
        }

        /// <summary>The object that owns this pointer (itself for an original).</summary>
        protected internal Il2CppObjectBase Owner => Il2CppObjectPool.Owner(Pointer) ?? this;

        // Native fields of the game stand-in: read and written at Pointer + offset, where
        // il2cpp_field_get_offset says they are.
        protected T Il2CppRef<T>([CallerMemberName] string field = null) where T : Il2CppObjectBase
        {
            IntPtr value = Marshal.ReadIntPtr(Pointer + Il2CppClassLayout.Of(Owner.GetType()).OffsetOf(field));
            return Il2CppObjectPool.Owner(value) as T;
        }

        protected void Il2CppRef<T>(T value, [CallerMemberName] string field = null) where T : Il2CppObjectBase
        {
            Marshal.WriteIntPtr(Pointer + Il2CppClassLayout.Of(Owner.GetType()).OffsetOf(field), value is null ? IntPtr.Zero : value.Pointer);
        }

        protected unsafe T Il2CppValue<T>([CallerMemberName] string field = null) where T : unmanaged
        {
            return *(T*)(Pointer + Il2CppClassLayout.Of(Owner.GetType()).OffsetOf(field));
        }

        protected unsafe void Il2CppValue<T>(T value, [CallerMemberName] string field = null) where T : unmanaged
        {
            *(T*)(Pointer + Il2CppClassLayout.Of(Owner.GetType()).OffsetOf(field)) = value;
        }

        public override bool Equals(object obj)
        {
            return obj is Il2CppObjectBase other && other.Pointer == Pointer;
        }

        public override int GetHashCode()
        {
            return Pointer.GetHashCode();
        }
    }

    /// <summary>Pointer → the managed object that owns it.</summary>
    internal static class Il2CppObjectPool
    {
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> Owners = new Dictionary<IntPtr, Il2CppObjectBase>();
        private static readonly object Lock = new object();

        internal static IntPtr Allocate(Il2CppObjectBase owner)
        {
            int size = Il2CppClassLayout.Of(owner.GetType()).Size;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            unsafe { new Span<byte>((void*)ptr, size).Clear(); }
            lock (Lock) Owners[ptr] = owner;
            return ptr;
        }

        internal static IntPtr AllocateFor(Type type)
        {
            int size = Il2CppClassLayout.Of(type).Size;
            IntPtr ptr = Marshal.AllocHGlobal(size);
            unsafe { new Span<byte>((void*)ptr, size).Clear(); }
            return ptr;
        }

        internal static void Adopt(Il2CppObjectBase wrapper, IntPtr ptr)
        {
            Il2CppObjectBase owner;
            lock (Lock)
            {
                if (!Owners.TryGetValue(ptr, out owner))
                {
                    Owners[ptr] = wrapper;
                    return;
                }
            }

            // Share the owner's state: the same references, and a copy of plain values.
            for (Type t = owner.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                if (!t.IsInstanceOfType(wrapper)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.DeclaringType == typeof(Il2CppObjectBase)) continue;
                    f.SetValue(wrapper, f.GetValue(owner));
                }
            }
        }

        internal static Il2CppObjectBase Owner(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            lock (Lock) return Owners.TryGetValue(ptr, out var o) ? o : null;
        }
    }

    /// <summary>
    /// The native layout of a class: the read/write properties that a game stand-in class declares
    /// (the interop exposes IL2CPP fields as such properties), after its parent's, from offset 0x10.
    /// </summary>
    internal sealed class Il2CppClassLayout
    {
        private static readonly Dictionary<Type, Il2CppClassLayout> Layouts = new Dictionary<Type, Il2CppClassLayout>();
        private static readonly Dictionary<IntPtr, Il2CppClassLayout> ByHandle = new Dictionary<IntPtr, Il2CppClassLayout>();
        private static readonly List<(string Name, int Offset, IntPtr Handle)> FieldsByHandle = new List<(string, int, IntPtr)>();

        internal readonly Type Type;
        internal readonly IntPtr Handle;
        internal readonly Il2CppClassLayout Parent;
        internal readonly int Size;
        internal readonly Dictionary<string, (int Offset, IntPtr Handle)> Declared = new Dictionary<string, (int, IntPtr)>();

        private Il2CppClassLayout(Type type)
        {
            Type = type;
            Handle = GCHandle.ToIntPtr(GCHandle.Alloc(type));
            Parent = type.BaseType != null && type.BaseType != typeof(object) ? Of(type.BaseType) : null;
            int offset = Parent?.Size ?? 0x10;
            if (type.Assembly != typeof(Il2CppClassLayout).Assembly)
            {
                foreach (PropertyInfo p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).OrderBy(p => p.MetadataToken))
                {
                    int size = SizeOf(p.PropertyType);
                    if (size == 0) continue;
                    // The offsets are worked out here, not read from the game: each property is
                    // aligned to its own size capped at 8, so an int after a bool at 0x10 starts
                    // at 0x11 and goes to (0x11 + 3) / 4 * 4 = 0x14.
                    offset = (offset + Math.Min(size, 8) - 1) / Math.Min(size, 8) * Math.Min(size, 8);
                    // The field handle is a made-up number, 8 apart per field, only ever matched
                    // against FieldsByHandle, unlike the runtime's, which points at real field
                    // data.
                    IntPtr field = new IntPtr(0x7000_0000 + FieldsByHandle.Count * 8);
                    FieldsByHandle.Add((p.Name, offset, field));
                    Declared[p.Name] = (offset, field);
                    offset += size;
                }
            }
            Size = Math.Max(offset, 0x10);
        }

        private static int SizeOf(Type t)
        {
            if (typeof(Il2CppObjectBase).IsAssignableFrom(t)) return IntPtr.Size;
            if (t == typeof(bool) || t == typeof(byte)) return 1;
            if (t == typeof(int) || t == typeof(float) || t.IsEnum) return 4;
            if (t.IsValueType && !t.IsPrimitive) return Marshal.SizeOf(t);
            return 0;
        }

        internal static Il2CppClassLayout Of(Type type)
        {
            lock (Layouts)
            {
                if (Layouts.TryGetValue(type, out var layout)) return layout;
            }
            var made = new Il2CppClassLayout(type);
            lock (Layouts)
            {
                if (Layouts.TryGetValue(type, out var layout)) return layout;
                Layouts[type] = made;
                ByHandle[made.Handle] = made;
                return made;
            }
        }

        internal static Il2CppClassLayout FromHandle(IntPtr handle)
        {
            lock (Layouts) return ByHandle.TryGetValue(handle, out var l) ? l : null;
        }

        internal static int OffsetOfField(IntPtr field)
        {
            lock (Layouts)
            {
                foreach (var f in FieldsByHandle) if (f.Handle == field) return f.Offset;
            }
            return 0;
        }

        /// <summary>The offsets of every object-reference field, parents' included.</summary>
        internal IEnumerable<int> ReferenceOffsets()
        {
            for (Il2CppClassLayout l = this; l != null; l = l.Parent)
            {
                foreach (var p in l.Type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (l.Declared.TryGetValue(p.Name, out var f) && typeof(Il2CppObjectBase).IsAssignableFrom(p.PropertyType)) yield return f.Offset;
                }
            }
        }

        internal int OffsetOf(string name)
        {
            for (Il2CppClassLayout l = this; l != null; l = l.Parent)
            {
                if (l.Declared.TryGetValue(name, out var f)) return f.Offset;
            }
            throw new MissingFieldException(Type.Name, name);
        }
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>The IL2CPP runtime's field API, answered from the stand-ins' native layouts.</summary>
    public static class IL2CPP
    {
        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            Il2CppObjectBase owner = Il2CppObjectPool.Owner(obj);
            return owner == null ? IntPtr.Zero : Il2CppClassLayout.Of(owner.GetType()).Handle;
        }

        public static IntPtr il2cpp_class_get_field_from_name(IntPtr klass, string name)
        {
            Il2CppClassLayout layout = Il2CppClassLayout.FromHandle(klass);
            return layout != null && name != null && layout.Declared.TryGetValue(name, out var f) ? f.Handle : IntPtr.Zero;
        }

        public static IntPtr il2cpp_class_get_parent(IntPtr klass)
        {
            return Il2CppClassLayout.FromHandle(klass)?.Parent?.Handle ?? IntPtr.Zero;
        }

        public static uint il2cpp_field_get_offset(IntPtr field)
        {
            return (uint)Il2CppClassLayout.OffsetOfField(field);
        }

    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Wrap(typeof(T));

        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.Wrap(type);
    }

    public static class DelegateSupport
    {
        /// <summary>Turns a managed delegate into the interop delegate class T.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : class
        {
            // Only calls T's constructor with the delegate, where the interop builds a
            // native-callable wrapper for it.
            return (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { @delegate }, null);
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => RegisterTypeInIl2Cpp(typeof(T));

        /// <summary>
        /// Only records the type and throws on a second call for it; no class is created in any
        /// runtime, unlike the interop, which injects an IL2CPP class.
        /// </summary>
        public static void RegisterTypeInIl2Cpp(Type type)
        {
            lock (Registered)
            {
                if (!Registered.Add(type)) throw new InvalidOperationException("Type " + type.FullName + " is already registered in il2cpp");
            }
        }

        public static bool IsTypeRegisteredInIl2Cpp(Type type)
        {
            lock (Registered) return Registered.Contains(type);
        }
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    /// <summary>Keeps a member of an injected type out of IL2CPP.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class HideFromIl2CppAttribute : Attribute
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>
    /// Backed by a managed T[] with no native storage, unlike the interop's arrays, whose elements
    /// live in an IL2CPP array.
    /// </summary>
    public class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        protected readonly T[] Items;

        public Il2CppArrayBase(T[] items)
        {
            Items = items;
        }

        public int Length => Items.Length;

        public int Count => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        /// <summary>
        /// Hands back the backing array itself, so writes to the result change this wrapper, where
        /// the interop copies the elements into a new array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Items;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }

        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }

        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}
