/*
 * Installs a Harmony prefix on BlackScreen.NextLevel(string), and when that method is asked to
 * load "SceneMenu" the prefix tells the lobby menu that the local host is leaving. Initialize must
 * be given a non-null Harmony instance, and it logs a missing method or a patch failure as a
 * warning instead of throwing.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MiSideMultiplayer.Runtime.Menu;

namespace MiSideMultiplayer.API.Patchers
{
    /// <summary>
    /// Prefix on BlackScreen.NextLevel(string) that notifies the lobby menu
    /// when the local player heads back to SceneMenu.
    /// </summary>
    internal static class HostDepartureHook
    {
        private static bool _initialized;

        public static void Initialize(Harmony harmony)
        {
            if (_initialized || harmony == null) return;
            // The flag is set before the patch attempt, so a lookup or patch failure is not
            // retried on later calls.
            _initialized = true;

            try
            {
                var m = typeof(BlackScreen).GetMethod(
                    "NextLevel",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new[] { typeof(string) },
                    null);
                if (m == null)
                {
                    DiagnosticLog.Warning("HostDepartureHook: BlackScreen.NextLevel(string) not found.");
                    return;
                }

                // NextLevelPrefix is private static, so NonPublic is required here. Its parameter
                // is named level, which Harmony matches by name to the patched method's string
                // argument.
                var prefix = new HarmonyMethod(typeof(HostDepartureHook).GetMethod(
                    nameof(NextLevelPrefix), BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(m, prefix: prefix, postfix: null, transpiler: null, finalizer: null, ilmanipulator: null);
                DiagnosticLog.Info("HostDepartureHook: patched BlackScreen.NextLevel(string).");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("HostDepartureHook: patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void NextLevelPrefix(string level)
        {
            // The match is ordinal and exact: "scenemenu" or a null level returns early and
            // notifies nothing. The prefix returns void, so the original NextLevel still runs.
            if (!string.Equals(level, "SceneMenu", StringComparison.Ordinal)) return;
            MultiplayerLobbyMenu.NotifyLocalHostLeaving();
        }
    }
}
