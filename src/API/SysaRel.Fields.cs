using Il2CppInterop.Runtime;

namespace MiSideMultiplayer.API
{
    public static partial class SysaRel
    {
        public static partial class Fields
        {
            /// <summary>
            /// The field's metadata on the object's own IL2CPP class, searched up through the
            /// parent classes; null when no class has it. Cached per class and name (misses too),
            /// since two classes may lay out a field of one name at different offsets.
            /// </summary>
            private static FieldHandle Resolve(Il2CppSystem.Object instance, string fieldName)
            {
                if (instance is null || string.IsNullOrEmpty(fieldName) || instance.Pointer == System.IntPtr.Zero) return null;
                nint klass = IL2CPP.il2cpp_object_get_class(instance.Pointer);
                if (klass == 0) return null;

                string key = klass.ToString("X") + ":" + fieldName;
                lock (_lock)
                {
                    if (_cache.TryGetValue(key, out FieldHandle cached)) return cached;

                    nint field = 0;
                    for (nint k = klass; k != 0 && field == 0; k = IL2CPP.il2cpp_class_get_parent(k))
                        field = IL2CPP.il2cpp_class_get_field_from_name(k, fieldName);

                    FieldHandle handle = field == 0 ? null : new FieldHandle
                    {
                        Klass = klass,
                        Field = field,
                        Offset = (int)IL2CPP.il2cpp_field_get_offset(field)
                    };
                    _cache[key] = handle;
                    return handle;
                }
            }
        }
    }
}
