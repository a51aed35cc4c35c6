// Stand-in for the HarmonyX members that BepInEx ships and Lib.Harmony lacks: extension methods
// that hand on to Lib.Harmony, which does the real patching.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the [HarmonyPatch] attributes of one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        /// <summary>Removes every patch made with this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>HarmonyX's Patch with an IL manipulator; none is used here, so it must be null.</summary>
        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
            HarmonyMethod transpiler = null, HarmonyMethod finalizer = null, HarmonyMethod ilmanipulator = null)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported by Lib.Harmony.");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
