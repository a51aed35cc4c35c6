/*
 * Copies a fixed set of twenty named members between a MitaLifeEmotion component found near an
 * actor and a MitaLifeEmotionState object, using reflection. Capture locates the component, reads
 * each member through Read<T> or ReadEnum with a default when a read fails, and then logs once per
 * type how many members resolved. Apply locates the component the same way and writes each value
 * back through Write, which converts it to the member's declared type. Reads, writes and the log
 * summary all share one per-type, per-name cache of member lookups. Errors are swallowed
 * throughout, so a missing or unconvertible member yields its default on capture and is left
 * unchanged on apply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MiSideMultiplayer
{
    internal static class MitaLifeEmotionSync
    {
        private const string ComponentName = "MitaLifeEmotion";
        private const BindingFlags InstanceFlags =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// At most one of Property or Field is set; when both are null the name was not found, and
        /// that empty result is still cached so the search is not repeated.
        /// </summary>
        private sealed class MemberAccessor
        {
            public PropertyInfo Property;
            public FieldInfo Field;

            /// <summary>
            /// A null ValueType marks an unresolved member; Write and LogResolvedMembers use it to
            /// skip such members.
            /// </summary>
            public Type ValueType
            {
                get
                {
                    if (Property != null) return Property.PropertyType;
                    if (Field != null) return Field.FieldType;
                    return null;
                }
            }
        }

        /// <summary>
        /// Keyed by type, then by member name with ordinal comparison; entries are added on first
        /// lookup and never removed.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, MemberAccessor>> Members =
            new Dictionary<Type, Dictionary<string, MemberAccessor>>();
        /// <summary>
        /// Ensures the resolution summary is logged at most once per type.
        /// </summary>
        private static readonly HashSet<Type> LoggedTypes = new HashSet<Type>();
        /// <summary>
        /// Holds the instance ids of actors that have already had the missing-component warning, so
        /// the warning appears once per actor.
        /// </summary>
        private static readonly HashSet<int> MissingComponentActorsLogged =
            new HashSet<int>();

        // Captures MitaLifeEmotion if a component with that name is present on the actor,
        // a parent, or its visual children. Missing MitaLifeEmotion is treated as optional
        // state, so we return null and warn once per actor.
        public static MitaLifeEmotionState Capture(GameObject actor)
        {
            MitaLifeEmotion component = FindComponent(actor);
            if (component == null)
            {
                if (actor != null)
                {
                    // If GetInstanceID throws, the id stays 0; the set is then bypassed and the
                    // warning is logged on every call for that actor.
                    int instanceId = 0;
                    try { instanceId = actor.GetInstanceID(); } catch { }
                    if (instanceId == 0 || MissingComponentActorsLogged.Add(instanceId))
                    {
                        DiagnosticLog.Warning(
                            "MitaLifeEmotionSync: optional state omitted for '" + actor.name +
                            "'; no MitaLifeEmotion component exists on the actor, its parents, " +
                            "or its visual hierarchy.");
                    }
                }
                return null;
            }

            // Each read falls back to its default when the member is missing or not convertible,
            // so a partly resolved component still produces a complete state.
            var state = new MitaLifeEmotionState();
            state.active = Read<bool>(component, "active", false);
            state.timeDontActive = Read<float>(component, "timeDontActive", 0f);
            state.timeShy = Read<float>(component, "timeShy", 0f);
            state.levelShy = Read<int>(component, "levelShy", 0);
            state.indexDialogueShy = Read<int>(component, "indexDialogueShy", 0);
            state.timeIgnoryActivation = Read<float>(component, "timeIgnoryActivation", 0f);
            // The enum member is carried as its underlying int; Apply turns it back into the enum
            // through ConvertValue.
            state.typeEmotionLongSee = ReadEnum(component, "typeEmotionLongSee");
            state.emotionStart = Read<string>(component, "emotionStart", string.Empty);
            state.emotionStop = Read<string>(component, "emotionStop", string.Empty);
            state.randomEmotion = Read<bool>(component, "randomEmotion", false);
            state.timeRanomEmotion = Read<float>(component, "timeRanomEmotion", 0f);
            state.lookFullPlayer = Read<bool>(component, "lookFullPlayer", false);
            state.timeLookFullPlayer = Read<float>(component, "timeLookFullPlayer", 0f);
            state.orderLookFullPlayer = Read<int>(component, "orderLookFullPlayer", 0);
            state.dialogueFarAwayIndex = Read<int>(component, "dialogueFarAwayIndex", 0);
            state.dialogueCloselyIndex = Read<int>(component, "dialogueCloselyIndex", 0);
            state.dialogueFarAwayTime = Read<float>(component, "dialogueFarAwayTime", 0f);
            state.dialogueCloselyTime = Read<float>(component, "dialogueCloselyTime", 0f);
            state.speedTimeOtherDiaolgue =
                Read<float>(component, "speedTimeOtherDiaolgue", 0f);
            state.lookHead = Read<bool>(component, "lookHead", false);
            // Runs after the reads, so every lookup it makes is already in the cache.
            LogResolvedMembers(typeof(MitaLifeEmotion));
            return state;
        }

        public static void Apply(GameObject actor, MitaLifeEmotionState state)
        {
            // A null actor or null state writes nothing, and so does an actor with no component in
            // reach.
            if (actor == null || state == null) return;
            MitaLifeEmotion component = FindComponent(actor);
            if (component == null) return;

            // Each write is independent, so a member that fails to convert or set leaves the
            // others unaffected.
            Write(component, "active", state.active);
            Write(component, "timeDontActive", state.timeDontActive);
            Write(component, "timeShy", state.timeShy);
            Write(component, "levelShy", state.levelShy);
            Write(component, "indexDialogueShy", state.indexDialogueShy);
            Write(component, "timeIgnoryActivation", state.timeIgnoryActivation);
            Write(component, "typeEmotionLongSee", state.typeEmotionLongSee);
            // Null strings in the state are written as empty strings rather than null.
            Write(component, "emotionStart", state.emotionStart ?? string.Empty);
            Write(component, "emotionStop", state.emotionStop ?? string.Empty);
            Write(component, "randomEmotion", state.randomEmotion);
            Write(component, "timeRanomEmotion", state.timeRanomEmotion);
            Write(component, "lookFullPlayer", state.lookFullPlayer);
            Write(component, "timeLookFullPlayer", state.timeLookFullPlayer);
            Write(component, "orderLookFullPlayer", state.orderLookFullPlayer);
            Write(component, "dialogueFarAwayIndex", state.dialogueFarAwayIndex);
            Write(component, "dialogueCloselyIndex", state.dialogueCloselyIndex);
            Write(component, "dialogueFarAwayTime", state.dialogueFarAwayTime);
            Write(component, "dialogueCloselyTime", state.dialogueCloselyTime);
            Write(component, "speedTimeOtherDiaolgue", state.speedTimeOtherDiaolgue);
            Write(component, "lookHead", state.lookHead);
        }

        private static MitaLifeEmotion FindComponent(GameObject actor)
        {
            if (actor == null) return null;
            try
            {
                // Check the actor itself first, then its parent chain, then its children.
                MitaLifeEmotion exact = actor.GetComponent<MitaLifeEmotion>();
                if (exact != null) return exact;

                // Walks upward, so the nearest ancestor that carries the component wins.
                for (Transform parent = actor.transform.parent; parent != null; parent = parent.parent)
                {
                    MitaLifeEmotion fromParent = parent.GetComponent<MitaLifeEmotion>();
                    if (fromParent != null) return fromParent;
                }

                // Passing true includes inactive children; when several match, only the first
                // result is used.
                MitaLifeEmotion[] managedChildren = actor.GetComponentsInChildren<MitaLifeEmotion>(true);
                return managedChildren != null && managedChildren.Length > 0 && managedChildren[0] != null
                    ? managedChildren[0]
                    : null;
            }
            catch { return null; }
        }

        private static MemberAccessor GetMember(Type type, string name)
        {
            // Returns null only for a null type or empty name; otherwise the accessor is non-null
            // but may be empty.
            if (type == null || string.IsNullOrEmpty(name)) return null;
            Dictionary<string, MemberAccessor> byName;
            if (!Members.TryGetValue(type, out byName))
            {
                byName = new Dictionary<string, MemberAccessor>(StringComparer.Ordinal);
                Members[type] = byName;
            }
            MemberAccessor accessor;
            if (byName.TryGetValue(name, out accessor)) return accessor;

            // At each level a property is tried before a field, so a field in a derived type wins
            // over a property in a base type. For "active", a declared property with a getter or
            // setter is used; failing that, a declared field named "active"; otherwise the search
            // moves to BaseType.
            accessor = new MemberAccessor();
            // Prefer a property over a field of the same name. Declared-only lookup walks
            // the type hierarchy one level at a time.
            for (Type cursor = type; cursor != null; cursor = cursor.BaseType)
            {
                try
                {
                    PropertyInfo property = cursor.GetProperty(
                        name, BindingFlags.Instance | BindingFlags.Public |
                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    // A property with neither accessor is ignored, and the search falls through to
                    // a field of the same name.
                    if (property != null && (property.GetGetMethod(true) != null || property.GetSetMethod(true) != null))
                    {
                        accessor.Property = property;
                        break;
                    }
                }
                catch { }
                try
                {
                    FieldInfo field = cursor.GetField(
                        name, BindingFlags.Instance | BindingFlags.Public |
                              BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (field != null) { accessor.Field = field; break; }
                }
                catch { }
            }
            // Cached even when nothing was found, so each later call for this name returns the
            // empty accessor immediately.
            byName[name] = accessor;
            return accessor;
        }

        private static object Read(MitaLifeEmotion component, string name)
        {
            if (component == null) return null;
            // Members are looked up on the MitaLifeEmotion type itself, not on the component's
            // runtime type.
            MemberAccessor accessor = GetMember(typeof(MitaLifeEmotion), name);
            if (accessor == null) return null;
            try
            {
                if (accessor.Property != null)
                {
                    MethodInfo getter = accessor.Property.GetGetMethod(true);
                    // A property without a getter returns null here, because Field is never set
                    // alongside Property.
                    if (getter != null) return getter.Invoke(component, null);
                }
                if (accessor.Field != null) return accessor.Field.GetValue(component);
            }
            catch { }
            return null;
        }

        private static T Read<T>(MitaLifeEmotion component, string name, T fallback)
        {
            try
            {
                object value = Read(component, name);
                // An exact type match returns as is; otherwise Convert.ChangeType is used, so a
                // stored int 3 read as float gives 3f, while a string such as "abc" read as int
                // throws and yields the fallback.
                if (value is T typed) return typed;
                if (value != null) return (T)Convert.ChangeType(value, typeof(T));
            }
            catch { }
            return fallback;
        }

        private static int ReadEnum(MitaLifeEmotion component, string name)
        {
            try
            {
                object value = Read(component, name);
                // A boxed enum converts to its underlying number; an unresolved or null member
                // gives 0.
                return value == null ? 0 : Convert.ToInt32(value);
            }
            catch { return 0; }
        }

        private static void Write(MitaLifeEmotion component, string name, object value)
        {
            if (component == null) return;
            MemberAccessor accessor = GetMember(typeof(MitaLifeEmotion), name);
            if (accessor == null) return;

            try
            {
                // Unresolved members have no type, so nothing is written for them.
                Type targetType = accessor.ValueType;
                if (targetType == null) return;
                // A value that cannot be converted throws here and is caught, leaving the member
                // unchanged.
                object converted = ConvertValue(value, targetType);

                if (accessor.Property != null)
                {
                    MethodInfo setter = accessor.Property.GetSetMethod(true);
                    // If the property has no setter, control falls to the field check, and Field
                    // is null whenever Property is set, so nothing is written.
                    if (setter != null) { setter.Invoke(component, new object[] { converted }); return; }
                }
                // Init-only fields are left untouched.
                if (accessor.Field != null && !accessor.Field.IsInitOnly)
                    accessor.Field.SetValue(component, converted);
            }
            catch { }
        }

        private static object ConvertValue(object value, Type targetType)
        {
            // A null value passes through as null without conversion.
            if (value == null) return null;
            Type nonNullable = Nullable.GetUnderlyingType(targetType) ?? targetType;
            // Enum.ToObject maps the raw int directly; for example 2 becomes the enum value whose
            // underlying number is 2, whether or not a name is defined for it.
            if (nonNullable.IsEnum) return Enum.ToObject(nonNullable, value);
            // Values already of the target type are returned unchanged; everything else goes
            // through Convert.ChangeType to the non-nullable type.
            if (targetType.IsInstanceOfType(value)) return value;
            return Convert.ChangeType(value, nonNullable);
        }

        private static void LogResolvedMembers(Type type)
        {
            if (type == null || !LoggedTypes.Add(type)) return;
            // This list must match the members read in Capture and written in Apply, or the logged
            // counts will not describe what is actually synced.
            string[] names = new string[] {
                "active", "timeDontActive", "timeShy", "levelShy", "indexDialogueShy",
                "timeIgnoryActivation", "typeEmotionLongSee", "emotionStart",
                "emotionStop", "randomEmotion", "timeRanomEmotion", "lookFullPlayer",
                "timeLookFullPlayer", "orderLookFullPlayer", "dialogueFarAwayIndex",
                "dialogueCloselyIndex", "dialogueFarAwayTime", "dialogueCloselyTime",
                "speedTimeOtherDiaolgue", "lookHead"
            };
            int resolved = 0;
            int writable = 0;
            for (int i = 0; i < names.Length; i++)
            {
                MemberAccessor accessor = GetMember(type, names[i]);
                // "Resolved" counts names that found a property or a field; "writable" counts
                // those with a setter or a field that is not readonly, matching what Write can
                // actually set.
                if (accessor.ValueType != null) resolved++;
                if ((accessor.Property != null && accessor.Property.GetSetMethod(true) != null) ||
                    (accessor.Field != null && !accessor.Field.IsInitOnly)) writable++;
            }
            DiagnosticLog.Info("MitaLifeEmotionSync: resolved " + resolved + "/" + names.Length +
                " members; " + writable + " writable on " + type.FullName +
                " (property/backing-field access enabled).");
        }
    }
}
