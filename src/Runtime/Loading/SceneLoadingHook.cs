/*
 * Holds the game's SceneLoading screen in place during a multiplayer load by Harmony-patching
 * SceneLoading's Start, Update, LoadGo and StopLoad. While a load is held, the Update prefix takes
 * asyncLoad off the instance, and the LoadGo prefix records the instance and skips the original.
 * AllowLoad later gives asyncLoad back and invokes LoadGo by reflection on the recorded instance.
 * All state lives in static fields shared by the patches and the public entry points. The expected
 * order is BeginMultiplayerLoad before a load, AllowLoad when the pipeline releases it, and Tick
 * every frame to drive timed cleanup, the fallback load and the watchdog. OnSceneLoaded either
 * resets everything on a return to SceneMenu or starts removing the native loading UI once the
 * destination scene is active.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Keeps SceneLoading on its native loading screen until the multiplayer
    /// loading pipeline is complete, then lets the original LoadGo codepath continue.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Four cooperating parts:
    /// </para>
    /// <list type="bullet">
    /// <item><description><c>StartPostfix</c> — hides <c>objectInterfaceLoading</c>
    /// and shows <see cref="MultiplayerLoadingScene"/> in its place when the
    /// native scene builds its loading UI.</description></item>
    /// <item><description><c>UpdatePrefix</c> — while not <c>_allowLoad</c>,
    /// clears <c>SceneLoading.asyncLoad</c> and holds it so the original
    /// <c>Update</c> sees <c>null</c>.</description></item>
    /// <item><description><c>LoadGoPrefix</c> — vetoes the original LoadGo until
    /// <see cref="LoadingStageManager.PipelineCompleted"/> (or
    /// <see cref="AllowLoad"/>) becomes true, at which point LoadGo is invoked
    /// on the pending instance.</description></item>
    /// <item><description><c>StopLoadPrefix</c> — diagnostic hook only.</description></item>
    /// </list>
    /// <para>
    /// On <see cref="AllowLoad"/> the held asyncLoad is restored before LoadGo runs;
    /// the native loading background is removed once the destination scene is active.
    /// </para>
    /// </remarks>
    internal static class SceneLoadingHook
    {
        /// <summary>
        /// Makes Initialize run once. It is set before the harmony null check, so a first call with
        /// null harmony also blocks every later call.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Counts vetoed LoadGo calls, but only up to LogLimit, because it is incremented only when
        /// a log line is written.
        /// </summary>
        private static int _loadGoHits;
        /// <summary>
        /// Counts logged StopLoad calls; it stops growing at LogLimit.
        /// </summary>
        private static int _stopLoadHits;
        /// <summary>
        /// Shared by the hold and error paths of UpdatePrefix. Together they write at most LogLimit
        /// lines per process, since this counter is never reset.
        /// </summary>
        private static int _updateHoldHits;
        /// <summary>
        /// Caps each hit counter's log lines. For example, the ninth vetoed LoadGo is still vetoed
        /// but writes nothing.
        /// </summary>
        private const int LogLimit = 8;

        // Last instance whose UI we hid.
        private static int _lastHiddenInstanceId;

        /// <summary>
        /// The instance whose LoadGo was last vetoed; a later veto replaces it. AllowLoad invokes
        /// LoadGo on it and then clears it. LoadGoPrefix also clears it whenever it lets the
        /// original run.
        /// </summary>
        private static SceneLoading? _pendingLoadGoInstance;
        /// <summary>
        /// True from AllowLoad until BeginMultiplayerLoad, CancelNativeTeardown or a menu return.
        /// It releases both prefixes and gates post-activation cleanup and the fallback load in
        /// Tick.
        /// </summary>
        private static bool _allowLoad;
        /// <summary>
        /// Reset only by BeginMultiplayerLoad and CleanupForMenuReturn. While it is true, AllowLoad
        /// will not invoke LoadGo a second time.
        /// </summary>
        private static bool _loadGoFired;    // set once LoadGo has executed

        // Cached LoadGo MethodInfo so we can re-invoke it later.
        private static MethodInfo? _loadGoMethod;

        // Last SceneLoading instance whose asyncLoad we cleared, plus that
        // asyncLoad. Held across AllowLoad() so we can restore it.
        private static SceneLoading? _heldInstance;
        /// <summary>
        /// Always paired with _heldInstance. RestoreHeldAsyncLoad clears both together in its
        /// finally block.
        /// </summary>
        private static AsyncOperation? _heldAsyncLoad;

        // Cached reference to SceneLoading.objectInterfaceLoading.
        private static GameObject? _cachedObjectInterfaceLoading;
        /// <summary>
        /// objectInterfaceLoading as captured by CacheNativeLoadingObjects. CleanupNativeBackground
        /// and the watchdog prefer it over _cachedObjectInterfaceLoading.
        /// </summary>
        private static GameObject? _nativeLoadingRoot;
        /// <summary>
        /// The SceneLoading instance's GameObject. FindLingeringNativeLoadingObjects uses it first,
        /// looking for its "Canvas/Loading" child.
        /// </summary>
        private static GameObject? _nativeLoadingOwner;
        /// <summary>
        /// The scene whose activation triggers teardown. When it is null, the first eligible active
        /// scene seen by SchedulePostActivationCleanupIfReady is adopted.
        /// </summary>
        private static string? _nativeTeardownScene;
        /// <summary>
        /// True once the native background has been removed or teardown was cancelled. Both
        /// SchedulePostActivationCleanupIfReady and CleanupNativeBackground return early while it
        /// is set.
        /// </summary>
        private static bool _nativeBackgroundCleanupFinished;
        /// <summary>
        /// Log-once flag for CleanupNativeBackground. The retry message and the success message
        /// share it, so only the first of them is written per release.
        /// </summary>
        private static bool _nativeBackgroundCleanupLogWritten;
        /// <summary>
        /// Log-once flag shared by the watchdog scan and LogNativeBackgroundRemovalFailure. It is
        /// reset by AllowLoad, BeginMultiplayerLoad and the menu return.
        /// </summary>
        private static bool _nativeBackgroundRemovalErrorLogged;
        /// <summary>
        /// -1 means no retry wait is pending. Time.unscaledTime never goes below 0, so the first
        /// check after a reset passes.
        /// </summary>
        private static float _nextNativeBackgroundRetryTime = -1f;
        /// <summary>
        /// 0 lets the watchdog run on the next Tick. After that it is pushed 0.5 s ahead on every
        /// pass.
        /// </summary>
        private static float _nextNativeBackgroundWatchdogTime;
        /// <summary>
        /// The destination to request again if it has not become active. Tick clears it as soon as
        /// that scene is active.
        /// </summary>
        private static string? _loadFallbackTarget;
        /// <summary>
        /// The earliest time the fallback may fire; -1 while no fallback is armed.
        /// </summary>
        private static float _loadFallbackAt = -1f;
        /// <summary>
        /// Throttles repeated fallback requests to one every 2 seconds.
        /// </summary>
        private static float _nextLoadFallbackRetryTime;
        /// <summary>
        /// True during the short window after returning to SceneMenu. During that window Tick keeps
        /// force-hiding any lingering native loading UI.
        /// </summary>
        private static bool _menuReturnCleanupActive;
        /// <summary>
        /// Log-once flags for the menu-return hide, reset at the start of each window.
        /// </summary>
        private static bool _menuReturnHideLogged;
        private static bool _menuReturnCleanupErrorLogged;
        /// <summary>
        /// The end of the menu-return window, in unscaled seconds.
        /// </summary>
        private static float _menuReturnCleanupUntil;
        /// <summary>
        /// The next time Tick may run a menu-return hide pass.
        /// </summary>
        private static float _nextMenuReturnCleanupTime;
        /// <summary>
        /// Both CleanupNativeBackground retry paths wait this long between lookups while the
        /// destination scene stays active.
        /// </summary>
        private const float NativeBackgroundRetryIntervalSeconds = 0.05f;
        private const float NativeBackgroundWatchdogIntervalSeconds = 0.5f;
        /// <summary>
        /// Delay between AllowLoad and the first fallback request. With AllowLoad at unscaledTime
        /// 100, the fallback becomes eligible at 108.
        /// </summary>
        private const float NativeLoadFallbackDelaySeconds = 8f;
        /// <summary>
        /// With a 3 s window and a 0.1 s interval, a menu return gets about 30 force-hide passes.
        /// </summary>
        private const float MenuReturnCleanupDurationSeconds = 3f;
        private const float MenuReturnCleanupIntervalSeconds = 0.1f;
        /// <summary>
        /// The game's own loading scene. It is never treated as a destination for teardown or the
        /// watchdog.
        /// </summary>
        private const string NativeLoadingSceneName = "SceneLoading";

        /// <summary>
        /// Each Patch method below catches its own exceptions, so one method missing or one patch
        /// failing does not stop the others from being installed.
        /// </summary>
        public static void Initialize(Harmony harmony)
        {
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            if (harmony is null)
            {
                DiagnosticLog.Warning("SceneLoadingHook: null harmony; not installed.");
                return;
            }

            // Cache the LoadGo MethodInfo up-front so AllowLoad() can re-invoke it.
            try
            {
                // If this lookup fails, _loadGoMethod stays null. PatchLoadGo then looks the
                // method up again, but AllowLoad cannot invoke LoadGo by hand.
                _loadGoMethod = typeof(SceneLoading).GetMethod(
                    "LoadGo",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: could not cache LoadGo MethodInfo: " + ex.GetType().Name + ": " + ex.Message);
            }

            // The patches are independent of each other; only LoadGo depends on the MethodInfo
            // cached above.
            PatchStart(harmony);
            PatchUpdate(harmony);
            // LoadGo veto: prefix blocks the original until
            // LoadingStageManager.PipelineCompleted is true (or AllowLoad
            // is called).
            PatchLoadGo(harmony);
            // StopLoad: diagnostic logging only.
            PatchStopLoad(harmony);
        }

        // ---------------- AllowLoad / asyncLoad restore ----------------

        /// <summary>
        /// LoadingStageManager has signalled "pipeline complete".
        /// Invoke LoadGo manually on the pending SceneLoading instance. Safe
        /// to call repeatedly — internal guards prevent re-entrance.
        /// </summary>
        public static void AllowLoad()
        {
            // AllowLoad is idempotent until state is reset. A second call returns before touching
            // the cleanup or fallback fields.
            if (_allowLoad)
            {
                return; // Already done.
            }
            _allowLoad = true;
            // Restarts native-background cleanup and the fallback timers for this release. This
            // undoes any earlier cancellation or completed teardown.
            _nativeBackgroundCleanupFinished = false;
            _nativeBackgroundCleanupLogWritten = false;
            _nativeBackgroundRemovalErrorLogged = false;
            _nextNativeBackgroundRetryTime = -1f;
            _nextNativeBackgroundWatchdogTime = 0f;
            _loadFallbackTarget = null;
            _loadFallbackAt = -1f;
            _nextLoadFallbackRetryTime = 0f;

            // Prefers the vetoed instance and falls back to the instance whose asyncLoad is held.
            // If both are null, the cached objects are left unchanged.
            CacheNativeLoadingObjects(_pendingLoadGoInstance ?? _heldInstance);
            string? selectedTarget = MultiplayerLoadingScene.TargetSceneName;
            // With no target name, no teardown scene is fixed and no fallback is armed. The first
            // eligible active scene will then be adopted for teardown.
            if (!string.IsNullOrEmpty(selectedTarget))
            {
                _nativeTeardownScene = selectedTarget;
                _loadFallbackTarget = selectedTarget;
                _loadFallbackAt = Time.unscaledTime + NativeLoadFallbackDelaySeconds;
                _nextLoadFallbackRetryTime = 0f;
            }

            // Restoring asyncLoad here, before LoadGo runs below, means the original LoadGo and
            // the next native Update see the operation again.
            RestoreHeldAsyncLoad();
            // Covers the case where the active scene is already an eligible destination when the
            // release arrives, so cleanup need not wait for the next Tick.
            SchedulePostActivationCleanupIfReady(SceneManager.GetActiveScene().name);

            // LoadGoPrefix already let the original run after PipelineCompleted became true, so
            // nothing is left to invoke.
            if (_loadGoFired)
            {
                return;
            }

            if (_pendingLoadGoInstance == null)
            {
                DiagnosticLog.Info("SceneLoadingHook.AllowLoad: no pending LoadGo instance.");
                return;
            }

            // Without the cached method, the pending instance stays recorded but LoadGo is never
            // re-invoked from here.
            if (_loadGoMethod is null)
            {
                return;
            }

            // Mark LoadGo as fired before invoking it so the prefix lets the
            // original run.
            _loadGoFired = true;
            try
            {
                DiagnosticLog.Info("SceneLoadingHook: invoking LoadGo on pending SceneLoading instance.");
                // The invocation goes to the pending instance. If LoadGoPrefix runs for this call,
                // it finds _allowLoad true and lets the original proceed.
                _loadGoMethod.Invoke(_pendingLoadGoInstance, null);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: manual LoadGo invoke threw: " + ex.GetType().Name + ": " + ex.Message);
                // After a failed invoke, the fallback comes sooner: an invoke at 100 moves it from
                // 108 to 101. This only has effect when a fallback target was set above.
                _loadFallbackAt = Time.unscaledTime + 1f;
            }
            finally
            {
                // Cleared whether the invoke succeeded or threw, so the same instance is never
                // invoked twice.
                _pendingLoadGoInstance = null;
            }
        }

        /// <summary>
        /// Begin a new multiplayer load with state owned entirely by this hook.
        /// </summary>
        public static void BeginMultiplayerLoad()
        {
            // The previous root is kept aside so it can be destroyed after every field has been
            // reset.
            GameObject? previousRoot = _nativeLoadingRoot;
            // Every field tied to a load is cleared, so stale instances, held operations or timers
            // from an earlier load cannot leak into this one.
            _allowLoad = false;
            _loadGoFired = false;
            _pendingLoadGoInstance = null;
            _heldInstance = null;
            _heldAsyncLoad = null;
            _cachedObjectInterfaceLoading = null;
            _nativeLoadingRoot = null;
            _nativeLoadingOwner = null;
            _nativeTeardownScene = null;
            _nativeBackgroundCleanupFinished = false;
            _nativeBackgroundCleanupLogWritten = false;
            _nativeBackgroundRemovalErrorLogged = false;
            _nextNativeBackgroundRetryTime = -1f;
            _nextNativeBackgroundWatchdogTime = 0f;
            _loadFallbackTarget = null;
            _loadFallbackAt = -1f;
            _nextLoadFallbackRetryTime = 0f;
            // The previous native loading UI is destroyed last, once nothing in this class refers
            // to it.
            DestroyNativeLoadingObject(previousRoot, "before a new multiplayer load");
        }

        /// <summary>
        /// Cancel the pending native loading teardown and load fallback.
        /// </summary>
        public static void CancelNativeTeardown()
        {
            // Marking cleanup finished makes SchedulePostActivationCleanupIfReady and
            // CleanupNativeBackground return early, and clearing _allowLoad and the target stops
            // the Tick fallback. The periodic watchdog in Tick does not depend on these fields and
            // keeps running.
            _nativeTeardownScene = null;
            _nativeBackgroundCleanupFinished = true;
            _allowLoad = false;
            _loadFallbackTarget = null;
            _loadFallbackAt = -1f;
            _nextLoadFallbackRetryTime = 0f;
        }

        /// <summary>
        /// Called when a scene has loaded. Returning to SceneMenu resets the
        /// multiplayer loading state; any other scene may trigger removal of
        /// the native loading background.
        /// </summary>
        public static void OnSceneLoaded(string sceneName)
        {
            // The comparison is ordinal, so only the exact name "SceneMenu" takes the reset path.
            if (string.Equals(sceneName, "SceneMenu", StringComparison.Ordinal))
            {
                CleanupForMenuReturn();
                return;
            }

            // Any scene other than the menu ends a running menu-return window at once.
            _menuReturnCleanupActive = false;
            SchedulePostActivationCleanupIfReady(sceneName);
        }

        /// <summary>
        /// Runs in a fixed order: give back the held asyncLoad, abort the multiplayer screen,
        /// cancel the pending load, reset all state, open a cleanup window, then hide once. Each
        /// external call has its own catch so that the reset always happens.
        /// </summary>
        private static void CleanupForMenuReturn()
        {
            try
            {
                // Give the held asyncLoad back before the state is reset.
                RestoreHeldAsyncLoad();
            }
            catch
            {
            }

            try
            {
                MultiplayerLoadingScene.Abort();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: menu-return loading abort failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                SceneManagerHook.CancelPendingLoad();
            }
            catch
            {
            }

            // _nativeBackgroundCleanupFinished is set true, unlike in BeginMultiplayerLoad, so no
            // post-activation teardown is scheduled until the next AllowLoad.
            _allowLoad = false;
            _loadGoFired = false;
            _pendingLoadGoInstance = null;
            _heldInstance = null;
            _heldAsyncLoad = null;
            _nativeTeardownScene = null;
            _nativeBackgroundCleanupFinished = true;
            _nativeBackgroundCleanupLogWritten = false;
            _nativeBackgroundRemovalErrorLogged = false;
            _nextNativeBackgroundRetryTime = -1f;
            _nextNativeBackgroundWatchdogTime = 0f;
            _loadFallbackTarget = null;
            _loadFallbackAt = -1f;
            _nextLoadFallbackRetryTime = 0f;
            _nativeLoadingRoot = null;
            _nativeLoadingOwner = null;
            _cachedObjectInterfaceLoading = null;
            // Opens the window. If the menu loads at t=50, Tick runs hide passes at 50.1, 50.2 and
            // so on, and the window closes after the pass at or after 53.
            _menuReturnCleanupActive = true;
            _menuReturnHideLogged = false;
            _menuReturnCleanupErrorLogged = false;
            _menuReturnCleanupUntil = Time.unscaledTime + MenuReturnCleanupDurationSeconds;
            _nextMenuReturnCleanupTime = Time.unscaledTime + MenuReturnCleanupIntervalSeconds;

            // The first pass runs right away instead of waiting for the first 0.1 s interval.
            ForceHideNativeLoadingObjects("immediately after returning to SceneMenu");
        }

        /// <summary>
        /// In the menu the native UI is only deactivated, never destroyed. Both refs start as null,
        /// so FindLingeringNativeLoadingObjects always runs its full search.
        /// </summary>
        private static void ForceHideNativeLoadingObjects(string reason)
        {
            GameObject? root = null;
            GameObject? owner = null;
            FindLingeringNativeLoadingObjects(ref root, ref owner);
            if (root == null)
            {
                return;
            }

            try
            {
                // Either flag being set is enough to deactivate. An object that is already
                // inactive is left alone and not logged.
                if (root.activeSelf || root.activeInHierarchy)
                {
                    root.SetActive(false);
                    // Only the first successful hide in a window is logged, although every pass
                    // hides again.
                    if (!_menuReturnHideLogged)
                    {
                        DiagnosticLog.Info("SceneLoadingHook: force-hid native loading UI '" + SafePath(root) + "' " + reason + ".");
                        _menuReturnHideLogged = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first error in a window is logged. The next Tick pass tries again.
                if (!_menuReturnCleanupErrorLogged)
                {
                    DiagnosticLog.Warning("SceneLoadingHook: menu-return loading UI cleanup failed: " + ex.GetType().Name + ": " + ex.Message + "; retrying briefly.");
                    _menuReturnCleanupErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Runs teardown only when every condition holds: the load has been released, cleanup is
        /// not finished, no retry wait is pending, the scene is neither empty nor SceneLoading, and
        /// it is the active scene. For example, with the teardown scene "SceneA", an active
        /// "SceneLoading" returns here while an active "SceneA" proceeds.
        /// </summary>
        private static void SchedulePostActivationCleanupIfReady(string sceneName)
        {
            if (!_allowLoad ||
                string.IsNullOrEmpty(sceneName) ||
                _nativeBackgroundCleanupFinished ||
                Time.unscaledTime < _nextNativeBackgroundRetryTime ||
                string.Equals(sceneName, NativeLoadingSceneName, StringComparison.Ordinal) ||
                !string.Equals(SceneManager.GetActiveScene().name, sceneName, StringComparison.Ordinal))
            {
                return;
            }

            // When a specific destination is pending, other active scenes are ignored rather than
            // taking over the teardown.
            if (!string.IsNullOrEmpty(_nativeTeardownScene) &&
                !string.Equals(_nativeTeardownScene, sceneName, StringComparison.Ordinal))
            {
                return;
            }

            // With no destination named, the first scene that passes the checks above becomes the
            // teardown scene.
            if (string.IsNullOrEmpty(_nativeTeardownScene))
            {
                _nativeTeardownScene = sceneName;
            }

            CleanupNativeBackground(sceneName);
        }

        /// <summary>
        /// Reading the name has its own try so that a failing name read still lets the object be
        /// destroyed and logged as "&lt;unknown&gt;".
        /// </summary>
        private static void DestroyNativeLoadingObject(GameObject? target, string reason)
        {
            if (target == null)
            {
                return;
            }

            string targetName = "<unknown>";
            try
            {
                targetName = target.name;
            }
            catch
            {
            }

            try
            {
                // Unity's Object.Destroy takes effect at the end of the current frame, not
                // immediately.
                UnityEngine.Object.Destroy(target);
                DiagnosticLog.Info("SceneLoadingHook: removed native loading object '" + targetName + "' " + reason + ".");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: native loading cleanup failed for '" + targetName + "': " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Kept as a callable entry point; it only writes a verbose log line.
        /// </summary>
        public static void RestoreNativeUI()
        {
            DiagnosticLog.Verbose("SceneLoadingHook.RestoreNativeUI: no-op.");
        }

        public static void Tick()
        {
            // The active scene is read once and reused by all three independent parts below: the
            // menu-return window, the post-release cleanup and fallback, and the watchdog.
            string? activeScene = SceneManager.GetActiveScene().name;

            if (_menuReturnCleanupActive)
            {
                if (!string.Equals(activeScene, "SceneMenu", StringComparison.Ordinal))
                {
                    _menuReturnCleanupActive = false;
                }
                else if (Time.unscaledTime >= _nextMenuReturnCleanupTime)
                {
                    // The next pass is scheduled before the work runs, so a pass that throws
                    // cannot cause a pass on every frame.
                    _nextMenuReturnCleanupTime = Time.unscaledTime + MenuReturnCleanupIntervalSeconds;
                    ForceHideNativeLoadingObjects("during the SceneMenu cleanup window");
                    // The expiry check comes after the pass, so the window always ends with one
                    // final hide.
                    if (Time.unscaledTime >= _menuReturnCleanupUntil)
                    {
                        _menuReturnCleanupActive = false;
                    }
                }
            }

            if (_allowLoad)
            {
                if (!_nativeBackgroundCleanupFinished)
                {
                    // Retries teardown every frame once the retry delay allows it. This covers a
                    // destination that became active before its loading root could be found.
                    SchedulePostActivationCleanupIfReady(activeScene);
                }

                // If the requested destination has not become active after
                // the fallback delay, request a fallback load. Once it is active the target is
                // dropped, so later scene changes in the session are not undone.
                if (string.Equals(activeScene, _loadFallbackTarget, StringComparison.Ordinal))
                {
                    // Clearing the target here also means the fallback can never fire once the
                    // destination has been reached.
                    _loadFallbackTarget = null;
                }
                else if (!string.IsNullOrEmpty(_loadFallbackTarget) &&
                    !string.Equals(activeScene, "SceneMenu", StringComparison.Ordinal) &&
                    Time.unscaledTime >= _loadFallbackAt &&
                    Time.unscaledTime >= _nextLoadFallbackRetryTime)
                {
                    SceneManagerHook.RequestFallbackLoad(
                        _loadFallbackTarget,
                        "SceneLoading did not activate the requested destination after GO");
                    // Repeats every 2 seconds while the target stays inactive: with the fallback
                    // due at 108, requests go out at 108, 110, 112 and so on. Nothing is requested
                    // while SceneMenu is active.
                    _nextLoadFallbackRetryTime = Time.unscaledTime + 2f;
                }
            }

            // The watchdog does not depend on _allowLoad. Every 0.5 s, in any active scene other
            // than SceneLoading and SceneMenu, it scans for native loading UI and removes any it
            // finds.
            if (!string.IsNullOrEmpty(activeScene) &&
                !string.Equals(activeScene, NativeLoadingSceneName, StringComparison.Ordinal) &&
                !string.Equals(activeScene, "SceneMenu", StringComparison.Ordinal) &&
                Time.unscaledTime >= _nextNativeBackgroundWatchdogTime)
            {
                _nextNativeBackgroundWatchdogTime = Time.unscaledTime + NativeBackgroundWatchdogIntervalSeconds;

                // Watchdog: periodically remove any lingering native
                // loading UI while a destination scene is active.
                ForceRemoveAllNativeLoadingObjects(activeScene);
            }
        }

        /// <summary>
        /// Picks a target in order of preference: the cached root, then the Start-time cache, then
        /// a full lookup. It then removes that target. If no target is found, or removal fails,
        /// cleanup is retried 0.05 s later through the retry time that
        /// SchedulePostActivationCleanupIfReady checks.
        /// </summary>
        private static void CleanupNativeBackground(string sceneName)
        {
            if (_nativeBackgroundCleanupFinished)
            {
                return;
            }

            GameObject? target = _nativeLoadingRoot != null ? _nativeLoadingRoot : _cachedObjectInterfaceLoading;
            GameObject? owner = _nativeLoadingOwner;
            string? resultScene = _nativeTeardownScene;
            // Returns at once when a cached target is already set; it searches only when both
            // caches are empty.
            FindLingeringNativeLoadingObjects(ref target, ref owner);
            if (target == null)
            {
                _nextNativeBackgroundRetryTime = Time.unscaledTime + NativeBackgroundRetryIntervalSeconds;
                if (!_nativeBackgroundCleanupLogWritten)
                {
                    DiagnosticLog.Verbose("SceneLoadingHook: native loading root not visible yet; retrying lookup while destination remains active.");
                    _nativeBackgroundCleanupLogWritten = true;
                }
                return;
            }

            try
            {
                // ForceRemoveNativeLoadingObject returns false only when the object could neither
                // be deactivated nor scheduled for destruction.
                if (!ForceRemoveNativeLoadingObject(
                        target,
                        "immediately after '" + (resultScene ?? sceneName ?? "<destination>") + "' activated"))
                {
                    // Dropping both cached roots makes the next attempt search again. The owner is
                    // kept so that its "Canvas/Loading" child is checked first.
                    _nativeLoadingRoot = null;
                    _cachedObjectInterfaceLoading = null;
                    _nativeLoadingOwner = owner;
                    _nextNativeBackgroundRetryTime = Time.unscaledTime + NativeBackgroundRetryIntervalSeconds;
                    return;
                }

                // Success ends cleanup for this release and clears every reference, so neither a
                // Tick nor a scene load repeats it.
                _nativeBackgroundCleanupFinished = true;
                _nativeTeardownScene = null;
                _nativeLoadingRoot = null;
                _nativeLoadingOwner = null;
                _cachedObjectInterfaceLoading = null;
                _nextNativeBackgroundRetryTime = -1f;
                if (!_nativeBackgroundCleanupLogWritten)
                {
                    DiagnosticLog.Info("SceneLoadingHook: active destination scene '" + sceneName + "' loaded after GO; removing native loading background immediately.");
                    _nativeBackgroundCleanupLogWritten = true;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: immediate post-activation cleanup failed: " + ex.GetType().Name + ": " + ex.Message);
                _nativeLoadingRoot = null;
                _cachedObjectInterfaceLoading = null;
                _nativeLoadingOwner = owner;
                _nextNativeBackgroundRetryTime = Time.unscaledTime + NativeBackgroundRetryIntervalSeconds;
            }
        }

        /// <summary>
        /// Searches in three stages and stops at the first hit. The stages are: the owner's
        /// "Canvas/Loading" child, then objectInterfaceLoading of any SceneLoading in a loaded
        /// scene, then "Canvas/Loading" under any GameObject named "MenuGame". When root is already
        /// set, nothing is searched and owner is left as given.
        /// </summary>
        private static void FindLingeringNativeLoadingObjects(ref GameObject? root, ref GameObject? owner)
        {
            if (root != null)
            {
                return;
            }

            try
            {
                if (owner != null)
                {
                    // The path is resolved relative to the owner's transform, so only a child
                    // named "Canvas" with its own child "Loading" matches.
                    Transform? loadingChild = owner.transform.Find("Canvas/Loading");
                    if (loadingChild != null)
                    {
                        root = loadingChild.gameObject;
                        return;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and assets. The scene
                // validity check below filters out objects that do not belong to any loaded scene.
                var sceneLoadings = Resources.FindObjectsOfTypeAll(Il2CppType.Of<SceneLoading>());
                foreach (var obj in sceneLoadings)
                {
                    var casted = obj.TryCast<SceneLoading>();
                    if (casted == null || casted.gameObject == null)
                    {
                        continue;
                    }
                    if (!casted.gameObject.scene.IsValid())
                    {
                        continue;
                    }
                    var loadingRoot = casted.objectInterfaceLoading;
                    if (loadingRoot != null)
                    {
                        root = loadingRoot;
                        // owner is overwritten here even when the caller passed one in, so it
                        // stays consistent with the root that was found.
                        owner = casted.gameObject;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: SceneLoading object lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            try
            {
                var gameObjects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>());
                foreach (var obj in gameObjects)
                {
                    var go = obj.TryCast<GameObject>();
                    if (go == null)
                    {
                        continue;
                    }
                    // An exact, case-sensitive name match is required.
                    if (go.name != "MenuGame")
                    {
                        continue;
                    }
                    if (!go.scene.IsValid())
                    {
                        continue;
                    }
                    var loadingTransform = go.transform.Find("Canvas/Loading");
                    if (loadingTransform != null)
                    {
                        if (root == null)
                        {
                            root = loadingTransform.gameObject;
                        }
                        // A caller-supplied owner is kept; the first "MenuGame" that has a loading
                        // child fills only the empty slots.
                        if (owner == null)
                        {
                            owner = go;
                        }
                        if (root != null)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: lingering-root lookup failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike CleanupNativeBackground, this does not stop at the first hit and does not clear
        /// the cached fields. Unity's overloaded equality treats a destroyed object as null, so a
        /// cached root destroyed on one pass is skipped on the next.
        /// </summary>
        private static void ForceRemoveAllNativeLoadingObjects(string activeScene)
        {
            // Remove the cached native loading root, then every
            // "Canvas/Loading" child of any "MenuGame" GameObject.
            string reason = "while destination scene '" + activeScene + "' is active";

            GameObject? cachedRoot = _nativeLoadingRoot != null ? _nativeLoadingRoot : _cachedObjectInterfaceLoading;
            if (cachedRoot != null)
            {
                ForceRemoveNativeLoadingObject(cachedRoot, reason);
            }

            try
            {
                var gameObjects = Resources.FindObjectsOfTypeAll(Il2CppType.Of<GameObject>());
                foreach (var obj in gameObjects)
                {
                    var go = obj.TryCast<GameObject>();
                    if (go == null)
                    {
                        continue;
                    }
                    if (go.name != "MenuGame")
                    {
                        continue;
                    }
                    if (!go.scene.IsValid())
                    {
                        continue;
                    }
                    var loadingTransform = go.transform.Find("Canvas/Loading");
                    if (loadingTransform == null)
                    {
                        continue;
                    }
                    ForceRemoveNativeLoadingObject(loadingTransform.gameObject, reason);
                }
            }
            catch (Exception ex)
            {
                // Shares the log-once flag with LogNativeBackgroundRemovalFailure, so at most one
                // of these warnings appears until the flag is reset.
                if (!_nativeBackgroundRemovalErrorLogged)
                {
                    DiagnosticLog.Warning("SceneLoadingHook: native-background watchdog scan failed: " + ex.GetType().Name + ": " + ex.Message);
                    _nativeBackgroundRemovalErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Deactivates first so the UI disappears in the current frame, then requests destruction.
        /// Either step succeeding counts as success.
        /// </summary>
        private static bool ForceRemoveNativeLoadingObject(GameObject target, string reason)
        {
            if (target == null)
            {
                return false;
            }

            string targetName = "<unknown>";
            try
            {
                targetName = target.name;
            }
            catch
            {
            }

            bool deactivated = false;
            bool destroyed = false;
            try
            {
                target.SetActive(false);
                // Checks activeInHierarchy rather than relying on SetActive alone; this is false
                // once the object or any of its parents is inactive.
                deactivated = !target.activeInHierarchy;
            }
            catch (Exception ex)
            {
                LogNativeBackgroundRemovalFailure(targetName, "deactivation", ex);
            }

            try
            {
                UnityEngine.Object.Destroy(target);
                // This only records that Destroy did not throw. The object itself remains until
                // the end of the frame.
                destroyed = true;
            }
            catch (Exception ex)
            {
                LogNativeBackgroundRemovalFailure(targetName, "destruction", ex);
            }

            if (deactivated || destroyed)
            {
                // Every successful call writes a warning, including each watchdog pass that finds
                // something.
                DiagnosticLog.Warning("SceneLoadingHook: force-removed native loading object '" + targetName + "' " + reason + ".");
                return true;
            }

            return false;
        }

        private static void LogNativeBackgroundRemovalFailure(string targetName, string operation, Exception ex)
        {
            // Only the first failure per cleanup cycle is logged. Later failures are silent while
            // retries continue.
            if (_nativeBackgroundRemovalErrorLogged)
            {
                return;
            }

            DiagnosticLog.Warning(
                "SceneLoadingHook: native loading " + operation + " failed for '" + targetName + "': " +
                ex.GetType().Name + ": " + ex.Message + "; will retry while the destination remains active.");
            _nativeBackgroundRemovalErrorLogged = true;
        }

        /// <summary>
        /// Has no effect; it exists only as a callable entry point.
        /// </summary>
        public static void ClearWatch()
        {
            // No-op.
        }

        // ---------------- Teardown helpers ----------------

        /// <summary>
        /// Remember the SceneLoading instance's GameObject and its
        /// objectInterfaceLoading so later cleanup still has the references.
        /// </summary>
        private static void CacheNativeLoadingObjects(SceneLoading? instance)
        {
            // A null instance leaves both cached fields unchanged.
            if (instance == null)
            {
                return;
            }

            try
            {
                // Each field is read inside its own try, so a failure reading one still lets the
                // other be cached.
                _nativeLoadingOwner = instance.gameObject;
            }
            catch
            {
            }

            try
            {
                _nativeLoadingRoot = instance.objectInterfaceLoading;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Put asyncLoad back on the held SceneLoading instance, then
        /// bounce and hide the cached objectInterfaceLoading.
        /// Called by <see cref="AllowLoad"/> before invoking LoadGo.
        /// </summary>
        private static void RestoreHeldAsyncLoad()
        {
            // With no hold, there is nothing to restore, but the cached native UI is still bounced
            // and hidden.
            if (_heldInstance == null)
            {
                // No hold happened on this load.
                TryReEnableThenHideBar();
                return;
            }

            try
            {
                // A held instance with a null operation is released without writing to it.
                if (_heldAsyncLoad != null)
                {
                    _heldInstance.asyncLoad = _heldAsyncLoad;
                    DiagnosticLog.Info("SceneLoadingHook: restored asyncLoad on held SceneLoading instance.");
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: restoring asyncLoad threw: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Cleared even after a failed write, so one hold is restored at most once. Later
                // calls then fall into the no-hold branch.
                _heldInstance = null;
                _heldAsyncLoad = null;
                TryReEnableThenHideBar();
            }
        }

        /// <summary>
        /// Re-activate then immediately deactivate the cached
        /// <c>objectInterfaceLoading</c> to suppress the native
        /// loading UI's tail-end flash.
        /// </summary>
        private static void TryReEnableThenHideBar()
        {
            // Works only on the object StartPostfix cached, which happens only when hiding is
            // enabled. Otherwise the method returns without doing anything.
            try
            {
                if (_cachedObjectInterfaceLoading == null)
                {
                    return;
                }
                _cachedObjectInterfaceLoading.SetActive(true);
                // The object always ends up inactive, whatever state it was in before.
                _cachedObjectInterfaceLoading.SetActive(false);
                DiagnosticLog.Info("SceneLoadingHook: bounced native loading UI root '" + SafePath(_cachedObjectInterfaceLoading) + "' (re-enable + hide) to suppress the tail-end flash.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: bouncing native bar threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // ---------------- Harmony patches ----------------

        private static void PatchStart(Harmony harmony)
        {
            // Looks for Start with public, non-public and instance binding. If it is not found,
            // the method returns silently and no patch is installed.
            try
            {
                MethodInfo? start = typeof(SceneLoading).GetMethod(
                    "Start",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (start is null)
                {
                    return;
                }

                // nameof keeps the lookup in step with the postfix's name. The binding flags must
                // match its private static declaration, or GetMethod returns null.
                var postfix = new HarmonyMethod(typeof(SceneLoadingHook).GetMethod(
                    nameof(StartPostfix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(
                    original: start,
                    prefix: null,
                    postfix: postfix);
                DiagnosticLog.Info("SceneLoadingHook: patched SceneLoading.Start() (postfix).");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: Start patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void PatchUpdate(Harmony harmony)
        {
            // Same pattern as PatchStart, but installs a prefix. That prefix's boolean result
            // decides whether the original Update runs.
            try
            {
                MethodInfo? update = typeof(SceneLoading).GetMethod(
                    "Update",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (update is null)
                {
                    return;
                }

                var prefix = new HarmonyMethod(typeof(SceneLoadingHook).GetMethod(
                    nameof(UpdatePrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(
                    original: update,
                    prefix: prefix,
                    postfix: null);
                DiagnosticLog.Info("SceneLoadingHook: patched SceneLoading.Update() (prefix).");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: Update patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Patch <c>SceneLoading.LoadGo()</c> with a prefix that vetoes the
        /// original until <see cref="LoadingStageManager.PipelineCompleted"/>
        /// becomes true (or <see cref="AllowLoad"/> is invoked).
        /// </summary>
        private static void PatchLoadGo(Harmony harmony)
        {
            try
            {
                // Reuses the MethodInfo cached in Initialize and looks it up again only if caching
                // failed.
                MethodInfo? loadGo = _loadGoMethod ?? typeof(SceneLoading).GetMethod(
                    "LoadGo",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (loadGo is null)
                {
                    return;
                }

                var prefix = new HarmonyMethod(typeof(SceneLoadingHook).GetMethod(
                    nameof(LoadGoPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(
                    original: loadGo,
                    prefix: prefix,
                    postfix: null);
                DiagnosticLog.Info("SceneLoadingHook: patched SceneLoading.LoadGo().");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: LoadGo patch failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void PatchStopLoad(Harmony harmony)
        {
            // Installed the same way as the other patches, but a failure here is swallowed without
            // a log line.
            try
            {
                MethodInfo? stopLoad = typeof(SceneLoading).GetMethod(
                    "StopLoad",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (stopLoad is null)
                {
                    return;
                }

                var prefix = new HarmonyMethod(typeof(SceneLoadingHook).GetMethod(
                    nameof(StopLoadPrefix),
                    BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(
                    original: stopLoad,
                    prefix: prefix,
                    postfix: null);
                DiagnosticLog.Info("SceneLoadingHook: patched SceneLoading.StopLoad().");
            }
            catch
            {
            }
        }

        // ---------------- Patch impls ----------------

        private static bool UpdatePrefix(SceneLoading __instance)
        {
            // Harmony skips the original Update when this prefix returns false. A null instance,
            // and any frame where SceneMenu is active, skip it. Otherwise, while a multiplayer
            // load is unreleased, the prefix moves asyncLoad into the held fields and lets Update
            // run with null. On later frames asyncLoad reads null and the held operation is kept,
            // but any new non-null operation the game assigns replaces it.
            if (__instance == null)
            {
                // Skip Update for an instance that is already gone.
                return false;
            }

            if (string.Equals(SceneManager.GetActiveScene().name, "SceneMenu", StringComparison.Ordinal))
            {
                // Skip the native Update while SceneMenu is the active scene.
                return false;
            }

            // May call MultiplayerLoadingScene.Abort as a side effect when the native destination
            // does not match the multiplayer target.
            if (!IsCurrentMultiplayerLoad())
            {
                return true;
            }

            // Once released, asyncLoad is left on the instance so the original Update can drive
            // the load.
            if (LoadingStageManager.PipelineCompleted || _allowLoad)
            {
                // Load already released; don't touch asyncLoad.
                return true;
            }

            try
            {
                var held = __instance.asyncLoad;
                if (held is null)
                {
                    // No async operation to hold yet.
                    return true;
                }

                // The instance and its operation are saved before the field is cleared, so
                // RestoreHeldAsyncLoad can always put back exactly what was taken.
                _heldInstance = __instance;
                _heldAsyncLoad = held;
                __instance.asyncLoad = null;
                // The error path below uses the same counter, so together they write at most
                // LogLimit lines.
                if (_updateHoldHits < LogLimit)
                {
                    _updateHoldHits++;
                    DiagnosticLog.Info(
                        "SceneLoadingHook: cleared asyncLoad to hold the loading screen. (hold #" +
                        _updateHoldHits.ToString() + "/" + LogLimit.ToString() + ")");
                }
            }
            catch (Exception ex)
            {
                if (_updateHoldHits < LogLimit)
                {
                    _updateHoldHits++;
                    DiagnosticLog.Warning("SceneLoadingHook: Update prefix threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            return true;
        }

        private static void StartPostfix(SceneLoading __instance)
        {
            // Runs after the native Start. It caches the loading objects for later teardown, hides
            // objectInterfaceLoading once per instance when the plugin setting allows it, and
            // always shows the multiplayer loading screen.
            if (__instance == null)
            {
                return;
            }

            if (!IsCurrentMultiplayerLoad())
            {
                return;
            }

            CacheNativeLoadingObjects(__instance);

            MultiplayerLoadingScene.LoadState currentState = MultiplayerLoadingScene.State;

            bool hideNative = true;
            try
            {
                // If reading the setting throws, the default of true means the native UI is hidden
                // anyway.
                hideNative = MiSideMultiplayerPlugin.GetHideNativeLoadingUI();
            }
            catch
            {
            }

            // A failed read leaves 0, which equals the tracker's initial value, so hiding is
            // skipped until some other id has been recorded.
            int instanceId = 0;
            try
            {
                instanceId = __instance.GetInstanceID();
            }
            catch
            {
            }

            // When the same instance runs Start again, it is not hidden a second time.
            if (hideNative && instanceId != _lastHiddenInstanceId)
            {
                _lastHiddenInstanceId = instanceId;
                try
                {
                    // Cleared before the read so that a failed read leaves null rather than an
                    // object from a previous instance.
                    _cachedObjectInterfaceLoading = null;
                    try
                    {
                        _cachedObjectInterfaceLoading = __instance.objectInterfaceLoading;
                    }
                    catch
                    {
                    }

                    if (_cachedObjectInterfaceLoading == null)
                    {
                        DiagnosticLog.Warning("SceneLoadingHook: objectInterfaceLoading is null.");
                    }
                    else if (!_cachedObjectInterfaceLoading.activeSelf)
                    {
                        DiagnosticLog.Info("SceneLoadingHook: objectInterfaceLoading '" + _cachedObjectInterfaceLoading.name + "' already inactive; nothing to hide.");
                    }
                    else
                    {
                        _cachedObjectInterfaceLoading.SetActive(false);
                        DiagnosticLog.Info(
                            "SceneLoadingHook: hid native loading UI root '" + SafePath(_cachedObjectInterfaceLoading) + "' (kept gradientBackground/gradientThings, state=" + currentState.ToString() + ").");
                    }
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("SceneLoadingHook: hiding bar+text threw: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            try
            {
                // Called whether or not the native UI was hidden.
                MultiplayerLoadingScene.Show();
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("SceneLoadingHook: Show() threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static bool LoadGoPrefix(SceneLoading __instance)
        {
            // A null instance or a non-multiplayer load lets the original LoadGo run unchanged.
            if (__instance == null)
            {
                return true;
            }

            if (!IsCurrentMultiplayerLoad())
            {
                return true;
            }

            // This branch is also taken by AllowLoad's reflective invoke, because _allowLoad is
            // already true at that point. It also handles the case where the pipeline finished
            // before AllowLoad was called.
            if (LoadingStageManager.PipelineCompleted || _allowLoad)
            {
                // Original LoadGo will run.
                _loadGoFired = true;
                _pendingLoadGoInstance = null;
                return true;
            }

            // Delay the original LoadGo until the pipeline is ready.
            // AllowLoad restores asyncLoad and invokes LoadGo on this instance.
            _pendingLoadGoInstance = __instance;
            if (_loadGoHits < LogLimit)
            {
                _loadGoHits++;
                DiagnosticLog.Info(
                    "SceneLoadingHook: vetoing LoadGo until pipeline finishes (hit " +
                    _loadGoHits.ToString() + "/" + LogLimit.ToString() + ").");
            }

            return false; // Veto original.
        }

        private static bool IsCurrentMultiplayerLoad()
        {
            // Idle returns false without logging or aborting. Any other state counts as the
            // current load only if the target name equals GlobalGame.LoadingLevel by ordinal
            // comparison. For example, target "SceneA" against LoadingLevel "SceneB" aborts the
            // multiplayer screen and returns false, so every patch lets the native code run.
            if (MultiplayerLoadingScene.State == MultiplayerLoadingScene.LoadState.Idle)
            {
                return false;
            }

            string? target = MultiplayerLoadingScene.TargetSceneName;
            string? nativeDestination = null;
            try
            {
                // If the read throws, the destination stays null. That never matches a non-empty
                // target, so the multiplayer load is aborted.
                nativeDestination = GlobalGame.LoadingLevel;
            }
            catch
            {
            }

            if (!string.IsNullOrEmpty(target) && string.Equals(target, nativeDestination, StringComparison.Ordinal))
            {
                return true;
            }

            DiagnosticLog.Info(
                "SceneLoadingHook: current native load is '" + (nativeDestination ?? "<null>") +
                "', not multiplayer target '" + (target ?? "<null>") + "'; releasing multiplayer loading state.");
            MultiplayerLoadingScene.Abort();
            return false;
        }

        private static void StopLoadPrefix(SceneLoading __instance)
        {
            // A void prefix, so the original StopLoad always runs; this only records that it was
            // called.
            if (__instance == null)
            {
                return;
            }

            if (_stopLoadHits < LogLimit)
            {
                _stopLoadHits++;
                DiagnosticLog.Info(
                    "SceneLoadingHook: SceneLoading.StopLoad() (hit " +
                    _stopLoadHits.ToString() + "/" + LogLimit.ToString() + ").");
            }
        }

        private static string SafePath(GameObject? go)
        {
            // Builds a slash-separated path by walking up through the parents. For example,
            // "Loading" under "Canvas" under "MenuGame" becomes "MenuGame/Canvas/Loading".
            try
            {
                if (go == null)
                {
                    return "<null>";
                }

                string path = go.name;
                Transform? p = go.transform.parent;
                int guard = 0;
                // The guard lets guard values 0 through 63 pass, so at most 64 ancestors are added
                // before the walk stops.
                while (p != null && guard++ < 64)
                {
                    path = p.name + "/" + path;
                    p = p.parent;
                }
                return path;
            }
            catch
            {
                // Any exception while reading names yields a marker string, so log calls that use
                // this never throw.
                return "<unreadable>";
            }
        }
    }
}
