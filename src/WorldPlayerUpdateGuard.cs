/*
 * Installs a Harmony prefix on WorldPlayer's parameterless Update so that Update runs only while
 * the game controller, player and player camera globals are all non-null. Initialize patches at
 * most once per process, and a null Harmony instance is ignored. When any global is missing, the
 * prefix returns false to skip the original Update. It logs one verbose notice for each unbroken
 * run of not-ready frames.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiSideMultiplayer
{
    internal static class WorldPlayerUpdateGuard
    {
        private static bool _initialized;
        private static bool _waitingLogged;

        public static void Initialize(Harmony harmony)
        {
            if (_initialized || harmony == null) return;
            // This is set before the lookup, so a missing method or failed patch is not retried on
            // later calls.
            _initialized = true;

            try
            {
                var target = typeof(WorldPlayer).GetMethod(
                    "Update",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                if (target == null)
                {
                    DiagnosticLog.Warning("WorldPlayerUpdateGuard: WorldPlayer.Update() not found.");
                    return;
                }

                // Harmony takes the prefix as a MethodInfo, and UpdatePrefix is private static, so
                // the lookup needs the NonPublic and Static flags.
                var prefix = typeof(WorldPlayerUpdateGuard).GetMethod(
                    nameof(UpdatePrefix),
                    BindingFlags.Static | BindingFlags.NonPublic);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                DiagnosticLog.Info("WorldPlayerUpdateGuard: patched WorldPlayer.Update() to skip frames without a bound local player/camera.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("WorldPlayerUpdateGuard: patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool UpdatePrefix()
        {
            try
            {
                var ready = GlobalTag.gameController != null &&
                            GlobalTag.player != null &&
                            GlobalTag.cameraPlayer != null;
                if (ready)
                {
                    // Clearing the flag lets the notice log again the next time the globals go
                    // missing.
                    _waitingLogged = false;
                    return true;
                }

                if (!_waitingLogged)
                {
                    DiagnosticLog.Verbose("WorldPlayerUpdateGuard: skipped WorldPlayer.Update() while scene globals are being cleared or rebound.");
                    _waitingLogged = true;
                }
                return false;
            }
            catch
            {
                // Any exception while reading the globals is treated as not ready, so that frame's
                // Update is skipped.
                return false;
            }
        }
    }
}
