using System;
using System.Collections.Generic;
using HarmonyLib;
using MiSideMultiplayer.Runtime.Menu.UI;

namespace MiSideMultiplayer.Runtime.Menu.Patches
{
    /// <summary>
    /// Postfix on MenuLocation.Active(bool x): fades the parts a page added outside the game's own
    /// page handling (a cloned scroll view) in and out with the page.
    /// </summary>
    [HarmonyPatch(typeof(MenuLocation), "Active")]
    public static class MenuLocationActiveFadePatch
    {
        // Keyed by the location's native pointer, which every wrapper of it shares.
        private static readonly Dictionary<IntPtr, CanvasGroupFader> Faders = new Dictionary<IntPtr, CanvasGroupFader>();

        /// <summary>A later registration for the same location replaces the earlier fader.</summary>
        public static void Register(MenuLocation location, CanvasGroupFader fader)
        {
            if (location == null || fader == null) return;
            Faders[location.Pointer] = fader;
        }

        [HarmonyPostfix]
        private static void Postfix(MenuLocation __instance, bool x)
        {
            if (__instance == null || !Faders.TryGetValue(__instance.Pointer, out CanvasGroupFader fader)) return;
            // A fader destroyed with its scene is forgotten.
            if (fader == null)
            {
                Faders.Remove(__instance.Pointer);
                return;
            }
            fader.SetVisible(x);
        }
    }
}
