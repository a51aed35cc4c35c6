/*
 * A Harmony postfix runs after MenuLocation.Active each time a menu page is activated. It tells
 * the branding code about the page and switches music based on whether the page's name marks it as
 * a multiplayer page.
 */
using HarmonyLib;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu.Music
{
    [HarmonyPatch(typeof(MenuLocation), "Active")]
    internal static class MenuLocationActivePatch
    {
        [HarmonyPostfix]
        private static void Postfix(MenuLocation __instance, bool x)
        {
            if (__instance == null) return;
            string name = __instance.gameObject != null ? __instance.gameObject.name : null;
            if (string.IsNullOrEmpty(name)) return;

            // Only run on activation.
            if (!x) return;

            bool isMulti = MultiplayerMenuBranding.IsMultiplayerMenuName(name);

            // Every activated page is passed on, not only multiplayer pages.
            MultiplayerMenuBranding.OnLocationActivated(__instance);

            if (isMulti)
                MultiplayerMenuMusic.EnterMultiplayer();
            else
                MultiplayerMenuMusic.ExitMultiplayer();
        }
    }
}
