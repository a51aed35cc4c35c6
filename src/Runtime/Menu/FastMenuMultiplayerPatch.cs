/*
 * Keeps a multiplayer session's world running while the game's quick menu is open, using Harmony
 * patches that are found by name on GameController's FastMenuOpen(), FastMenuClose() and
 * Pause(bool, bool). The open prefix raises a depth counter only while FastMenuOpen's body runs,
 * so a Pause call made inside that window is recognised as part of the menu opening. The postfixes
 * then set time scale to 1, unpause audio and set PlayerMove.stopMouseMove to true, saving its
 * earlier value. FastMenuClose, or an unpause while the menu is inactive, writes that saved value
 * back. All state lives in static fields shared by these callbacks.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// Keeps the FastMenu in normal menu mode during a multiplayer session:
    /// time scale and audio keep running, and mouse-look is suppressed while the
    /// menu is open, then restored when it closes.
    /// </summary>
    internal static class FastMenuMultiplayerPatch
    {
        /// <summary>
        /// Set only when at least one target was patched, so a call that found nothing can be
        /// retried.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Counts FastMenuOpen calls that are in progress during a session; it is above zero only
        /// between the prefix and the postfix or finalizer.
        /// </summary>
        private static int _fastMenuOpenDepth;
        private static bool _loggedMenuModeWorldRunning;
        /// <summary>
        /// True only between a successful LockCameraInput and the next RestoreCameraInput; the four
        /// fields below it describe that lock.
        /// </summary>
        private static bool _cameraInputLocked;
        private static bool _loggedMissingMouseLock;
        private static Component _lockedPlayerMove;
        private static PropertyInfo _stopMouseMoveProperty;
        /// <summary>
        /// Used only when PlayerMove has no stopMouseMove property at all.
        /// </summary>
        private static FieldInfo _stopMouseMoveField;
        /// <summary>
        /// The stopMouseMove value read before the first lock on the current PlayerMove, written
        /// back on restore.
        /// </summary>
        private static bool _originalStopMouseMove;

        public static void Initialize(Harmony harmony)
        {
            if (_initialized || harmony == null) return;
            try
            {
                Type controllerType = AccessTools.TypeByName("GameController");
                if (controllerType == null)
                {
                    DiagnosticLog.Warning("FastMenuMultiplayerPatch: GameController type not found.");
                    return;
                }

                MethodInfo fastMenuOpen = AccessTools.Method(controllerType, "FastMenuOpen", Type.EmptyTypes);
                MethodInfo fastMenuClose = AccessTools.Method(controllerType, "FastMenuClose", Type.EmptyTypes);
                // Matched by exact signature; any other Pause overload leaves this null and is
                // reported below.
                MethodInfo pause = AccessTools.Method(controllerType, "Pause", new[] { typeof(bool), typeof(bool) });

                MethodInfo prefix = AccessTools.Method(typeof(FastMenuMultiplayerPatch), nameof(FastMenuOpenPrefix));
                MethodInfo postfix = AccessTools.Method(typeof(FastMenuMultiplayerPatch), nameof(FastMenuOpenPostfix));
                MethodInfo finalizer = AccessTools.Method(typeof(FastMenuMultiplayerPatch), nameof(FastMenuOpenFinalizer));
                MethodInfo closePostfix = AccessTools.Method(typeof(FastMenuMultiplayerPatch), nameof(FastMenuClosePostfix));
                MethodInfo pausePostfix = AccessTools.Method(typeof(FastMenuMultiplayerPatch), nameof(PausePostfix));
                bool patchedAny = false;
                if (fastMenuOpen != null)
                {
                    // The prefix, postfix and finalizer share one bool __state per call, which
                    // carries whether a session was active when the open began.
                    harmony.Patch(fastMenuOpen, prefix: new HarmonyMethod(prefix), postfix: new HarmonyMethod(postfix), finalizer: new HarmonyMethod(finalizer));
                    patchedAny = true;
                    DiagnosticLog.Info("FastMenuMultiplayerPatch: patched GameController.FastMenuOpen().");
                }
                else
                {
                    DiagnosticLog.Warning("FastMenuMultiplayerPatch: GameController.FastMenuOpen() not found.");
                }

                if (fastMenuClose != null)
                {
                    harmony.Patch(fastMenuClose, postfix: new HarmonyMethod(closePostfix));
                    patchedAny = true;
                    DiagnosticLog.Info("FastMenuMultiplayerPatch: patched GameController.FastMenuClose().");
                }
                else
                {
                    DiagnosticLog.Warning("FastMenuMultiplayerPatch: GameController.FastMenuClose() not found.");
                }

                if (pause != null)
                {
                    harmony.Patch(pause, postfix: new HarmonyMethod(pausePostfix));
                    patchedAny = true;
                    DiagnosticLog.Info("FastMenuMultiplayerPatch: patched GameController.Pause(bool, bool).");
                }
                else
                {
                    DiagnosticLog.Warning("FastMenuMultiplayerPatch: GameController.Pause(bool, bool) not found.");
                }

                _initialized = patchedAny;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("FastMenuMultiplayerPatch: initialization failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The session is checked once, here, so the postfix and finalizer undo the counter only
        /// for calls that raised it.
        /// </summary>
        private static void FastMenuOpenPrefix(Component __instance, ref bool __state)
        {
            __state = IsMultiplayerSessionActive();
            if (__state) _fastMenuOpenDepth++;
        }

        private static void FastMenuOpenPostfix(Component __instance, ref bool __state)
        {
            if (!__state) return;
            // Clamped at zero because FastMenuClosePostfix may already have reset the counter
            // during the open.
            _fastMenuOpenDepth = Math.Max(0, _fastMenuOpenDepth - 1);
            // Runs again after the original body, so any time-scale or audio pause made inside
            // FastMenuOpen is overridden.
            KeepWorldRunning(__instance);
            LockCameraInput(__instance);
            // Harmony runs the finalizer after the postfix, so clearing __state here stops the
            // counter from being lowered twice. Example: depth is 1, the postfix brings it to 0,
            // and the finalizer sees false and leaves it.
            __state = false;
        }

        private static void FastMenuClosePostfix(Component __instance)
        {
            _fastMenuOpenDepth = 0;
            RestoreCameraInput();
        }

        /// <summary>
        /// Reached without the postfix when FastMenuOpen throws, so the counter is still lowered;
        /// returning __exception rethrows it unchanged.
        /// </summary>
        private static Exception FastMenuOpenFinalizer(Exception __exception, ref bool __state)
        {
            if (__state) _fastMenuOpenDepth = Math.Max(0, _fastMenuOpenDepth - 1);
            return __exception;
        }

        /// <summary>
        /// __0 and __1 are Pause's two bool arguments by position. On unpause the saved mouse-look
        /// value is restored, whether or not a session is active, unless the menu is still visible.
        /// </summary>
        private static void PausePostfix(Component __instance, bool __0, bool __1)
        {
            if (!__0)
            {
                if (!IsFastMenuActive(__instance)) RestoreCameraInput();
                return;
            }

            // Pause(true, true) and pauses outside a multiplayer session keep
            // their normal behaviour.
            if (__1 || !IsMultiplayerSessionActive()) return;

            // Only act while the FastMenu is being opened or is open.
            if (_fastMenuOpenDepth <= 0 && !IsFastMenuActive(__instance)) return;

            // Reached only for Pause(true, false) during a session while the menu is opening or
            // open.
            KeepWorldRunning(__instance);

            // Suppress mouse-look while the menu buttons are clickable.
            LockCameraInput(__instance);

            if (!_loggedMenuModeWorldRunning)
            {
                _loggedMenuModeWorldRunning = true;
                DiagnosticLog.Info("FastMenuMultiplayerPatch: FastMenu keeps normal pause/menu mode; world simulation and audio continue.");
            }
        }

        /// <summary>
        /// Tries the "Interface/FastMenu(Clone)" child first, then the controller's fastMenuObject
        /// property. An exception in the first route falls through to the second, and one in the
        /// second gives false. activeSelf checks only the object's own flag.
        /// </summary>
        private static bool IsFastMenuActive(Component gameController)
        {
            if (gameController == null) return false;
            try
            {
                Transform interfaceTransform = gameController.transform.Find("Interface");
                Transform actualObject = interfaceTransform != null ? interfaceTransform.Find("FastMenu(Clone)") : null;
                if (actualObject != null && actualObject.gameObject.activeSelf) return true;
            }
            catch { }

            try
            {
                PropertyInfo property = AccessTools.Property(gameController.GetType(), "fastMenuObject");
                GameObject fastMenuObject = property != null ? property.GetValue(gameController, null) as GameObject : null;
                return fastMenuObject != null && fastMenuObject.activeSelf;
            }
            catch { return false; }
        }

        private static void KeepWorldRunning(Component gameController)
        {
            // Forced to 1 whatever the value was before the pause.
            try { Time.timeScale = 1f; } catch { }

            // Resume any audio sources the pause may have paused.
            try
            {
                // Includes inactive objects, and each source is unpaused regardless of what paused
                // it.
                AudioSource[] sources = UnityEngine.Object.FindObjectsOfType<AudioSource>(true);
                if (sources != null)
                {
                    for (int i = 0; i < sources.Length; i++)
                        if (sources[i] != null) sources[i].UnPause();
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds PlayerMove through the controller's scrpm property, or else the first child
        /// component whose type is named "PlayerMove". Repeated calls on the same instance only
        /// write true again. Example: stopMouseMove was false, so false is saved and true written;
        /// a second call keeps the saved false; a restore writes false back.
        /// </summary>
        private static void LockCameraInput(Component gameController)
        {
            if (gameController == null) return;
            Component playerMove = null;
            try
            {
                PropertyInfo scrpmProperty = AccessTools.Property(gameController.GetType(), "scrpm");
                if (scrpmProperty != null)
                    playerMove = scrpmProperty.GetValue(gameController, null) as Component;
            }
            catch { }

            if (playerMove == null)
            {
                try
                {
                    // Includes inactive children and matches the short type name only; the first
                    // match is used.
                    Component[] components = gameController.GetComponentsInChildren<Component>(true);
                    for (int i = 0; i < components.Length; i++)
                    {
                        if (components[i] != null && components[i].GetType().Name == "PlayerMove")
                        {
                            playerMove = components[i];
                            break;
                        }
                    }
                }
                catch { }
            }

            if (playerMove == null)
            {
                LogMissingMouseLock("GameController.scrpm / PlayerMove was not found.");
                return;
            }

            if (_cameraInputLocked && _lockedPlayerMove == playerMove)
            {
                WriteStopMouseMove(true);
                return;
            }

            // The previous target is restored first so its saved value is written back before
            // _originalStopMouseMove is replaced.
            RestoreCameraInput();
            PropertyInfo stopProperty = AccessTools.Property(playerMove.GetType(), "stopMouseMove");
            // A property that exists but fails the bool, read or write check below gets no field
            // fallback and is logged as missing.
            FieldInfo stopField = stopProperty == null ? AccessTools.Field(playerMove.GetType(), "stopMouseMove") : null;
            try
            {
                if (stopProperty != null && stopProperty.PropertyType == typeof(bool) && stopProperty.CanRead && stopProperty.CanWrite)
                    _originalStopMouseMove = (bool)stopProperty.GetValue(playerMove, null);
                else if (stopField != null && stopField.FieldType == typeof(bool))
                    _originalStopMouseMove = (bool)stopField.GetValue(playerMove);
                else
                {
                    LogMissingMouseLock("PlayerMove.stopMouseMove was not readable and writable.");
                    return;
                }

                // Lock state is recorded only after the original value was read, so a failed read
                // leaves nothing to restore.
                _lockedPlayerMove = playerMove;
                _stopMouseMoveProperty = stopProperty;
                _stopMouseMoveField = stopField;
                _cameraInputLocked = true;
                WriteStopMouseMove(true);
                DiagnosticLog.Info("FastMenuMultiplayerPatch: suppressed mouse-look while FastMenu is open.");
            }
            catch (Exception ex)
            {
                RestoreCameraInput();
                LogMissingMouseLock("could not set PlayerMove.stopMouseMove: " + ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless a lock is held; a failed write is swallowed.
        /// </summary>
        private static void WriteStopMouseMove(bool value)
        {
            if (!_cameraInputLocked || _lockedPlayerMove == null) return;
            try
            {
                if (_stopMouseMoveProperty != null)
                    _stopMouseMoveProperty.SetValue(_lockedPlayerMove, value, null);
                else if (_stopMouseMoveField != null)
                    _stopMouseMoveField.SetValue(_lockedPlayerMove, value);
            }
            catch { }
        }

        private static void RestoreCameraInput()
        {
            // Writes back only when a lock is held; the fields are cleared in every case, so a
            // second call writes nothing.
            if (_cameraInputLocked && _lockedPlayerMove != null)
                WriteStopMouseMove(_originalStopMouseMove);
            _cameraInputLocked = false;
            _lockedPlayerMove = null;
            _stopMouseMoveProperty = null;
            _stopMouseMoveField = null;
        }

        private static void LogMissingMouseLock(string reason)
        {
            // The flag is never reset, so only the first reason is ever logged.
            if (_loggedMissingMouseLock) return;
            _loggedMissingMouseLock = true;
            DiagnosticLog.Warning("FastMenuMultiplayerPatch: " + reason);
        }

        private static bool IsMultiplayerSessionActive()
        {
            // A session counts only when a SessionController is active and the relay is connected.
            return MiSideMultiplayer.Runtime.Lobby.SessionController.Active != null && MiSideMultiplayerPlugin.IsRelayConnected();
        }
    }
}
