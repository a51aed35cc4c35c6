using System;
using HarmonyLib;
using UnityEngine;
using MiSideMultiplayer.API;
using MiSideMultiplayer.Runtime.Menu;

namespace MiSideMultiplayer.Runtime.Menu
{
    [HarmonyPatch(typeof(global::Menu))]
    public class MenuPatch
    {
        private static GameObject _originalFirstLocation;

        /// <summary>
        /// Runs before Menu.Start: builds the mode-select page and makes it the
        /// menu's first location, remembering the vanilla first location.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(global::Menu.Start))]
        public static void StartPrefix(global::Menu __instance)
        {
            // Any failure leaves firstLocation untouched, so the vanilla menu still starts.
            try
            {
                GameMenu mainMenu = ModeSelectMenu.Build();
                if (mainMenu == null || mainMenu.MenuObject == null)
                {
                    DiagnosticLog.Warning("MenuPatch: mode select not built; using vanilla first location.");
                    return;
                }

                // Record the vanilla first location (never mutate it).
                if (_originalFirstLocation == null)
                {
                    _originalFirstLocation = __instance.firstLocation;
                }
                __instance.firstLocation = mainMenu.MenuObject;
                DiagnosticLog.Info("MenuPatch: redirected firstLocation to '" + mainMenu.MenuObject.name + "'.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MenuPatch: StartPrefix failed:\n" + ex.ToString());
            }
        }

        /// <summary>
        /// Notifies the lobby menu before vanilla opens the next location.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(nameof(global::Menu.OpenNextLocation))]
        public static void OpenNextLocationPrefix(GameObject objectLocation)
        {
            // Exceptions are swallowed so vanilla OpenNextLocation always runs.
            try { MultiplayerLobbyMenu.OnMenuNavigationStarted(objectLocation); }
            catch { }
        }
    }
}
