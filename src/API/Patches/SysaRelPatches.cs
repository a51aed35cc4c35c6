/*
 * Keeps one Harmony instance per owner id, so every Create or ApplyAll call with the same id
 * shares that instance and its patches. ApplyAll patches from a whole assembly or a single type
 * under that owner, and Remove forgets the owner and undoes its patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MiSideMultiplayer.API.Patches
{
    public static class SysaRelPatches
    {
        /// <summary>
        /// Keys compare ordinally, so ids that differ only in case are separate owners; the lock in
        /// Create and Remove guards this map.
        /// </summary>
        private static readonly Dictionary<string, Harmony> Owners =
            new(StringComparer.Ordinal);

        public static Harmony Create(string ownerId)
        {
            // A blank id throws here, whereas Remove just returns false for one.
            if (string.IsNullOrWhiteSpace(ownerId))
                throw new ArgumentException("A stable Harmony owner id is required.", nameof(ownerId));

            lock (Owners)
            {
                if (!Owners.TryGetValue(ownerId, out Harmony harmony))
                {
                    harmony = new Harmony(ownerId);
                    Owners.Add(ownerId, harmony);
                }

                return harmony;
            }
        }

        public static Harmony ApplyAll(string ownerId, Assembly patchAssembly)
        {
            if (patchAssembly == null)
                throw new ArgumentNullException(nameof(patchAssembly));

            Harmony harmony = Create(ownerId);
            harmony.PatchAll(patchAssembly);
            return harmony;
        }

        public static Harmony ApplyAll(string ownerId, Type patchType)
        {
            if (patchType == null)
                throw new ArgumentNullException(nameof(patchType));

            Harmony harmony = Create(ownerId);
            harmony.PatchAll(patchType);
            return harmony;
        }

        public static bool Remove(string ownerId)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
                return false;

            Harmony harmony;
            lock (Owners)
            {
                if (!Owners.TryGetValue(ownerId, out harmony))
                    return false;

                Owners.Remove(ownerId);
            }

            // Unpatching runs after the lock is released, and a later Create with the same id
            // builds a fresh instance.
            harmony.UnpatchSelf();
            return true;
        }
    }
}
