/*
 * Holds back the world scene load while the multiplayer loading pipeline runs, then replays it and
 * watches that the scene really arrives. A Harmony prefix on SceneManager.LoadSceneAsync(string)
 * refuses loads of the loading scene's target until the pipeline completes, recording the scene as
 * pending. ReleasePendingLoad replays the call, and _releasing lets that replay past the prefix.
 * Tick clears state once the wanted scene is active; otherwise it hands a stalled pending load to
 * a fallback watchdog, which retries LoadSceneAsync(string, LoadSceneMode.Single), an overload the
 * prefix does not patch. OnSceneLoaded, ResetForNewLoad and CancelPendingLoad clear the recorded
 * state.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Loading;

internal static class SceneManagerHook
{
    private static bool _initialized;
    /// <summary>
    /// True only while TryReleasePendingLoad calls LoadSceneAsync, so the prefix lets that call
    /// through instead of recording it again.
    /// </summary>
    private static bool _releasing;

    /// <summary>
    /// Pending state: the load blocked by the prefix, and the operation started when that load was
    /// replayed.
    /// </summary>
    private static bool _hasPendingLoad;
    private static string? _pendingSceneName;
    private static AsyncOperation? _pendingOperation;
    private static float _pendingOperationDeadline;
    private static float _nextPendingRetryTime;

    /// <summary>
    /// Fallback state: a scene reached by direct loads retried on a timer, tracked separately from
    /// the pending load.
    /// </summary>
    private static string? _fallbackSceneName;
    private static AsyncOperation? _fallbackOperation;
    private static float _fallbackOperationDeadline;
    private static float _nextFallbackRetryTime;
    private static int _fallbackAttempts;

    /// <summary>
    /// Unscaled seconds: how long an operation may run before it counts as stalled, and the waits
    /// before retrying after a finished or failed attempt.
    /// </summary>
    private const float PendingOperationTimeoutSeconds = 8.0f;
    private const float FallbackRetryIntervalSeconds = 2.0f;
    private const float FailedCallRetryIntervalSeconds = 0.5f;

    public static void Initialize(Harmony harmony)
    {
        // The flag is set before the harmony check, so any later call returns here whatever the
        // first call did.
        if (_initialized)
        {
            return;
        }
        _initialized = true;

        if (harmony == null)
        {
            DiagnosticLog.Warning("SceneManagerHook: null harmony; not installed.");
            return;
        }

        PatchAsyncString(harmony);

        DiagnosticLog.Info("SceneManagerHook: veto installed on SceneManager.LoadSceneAsync(string). World load will be held until FinishingUp completes.");
    }

    public static void ReleasePendingLoad()
    {
        if (!_hasPendingLoad)
        {
            DiagnosticLog.Verbose("SceneManagerHook.ReleasePendingLoad: no pending load.");
            return;
        }

        TryReleasePendingLoad("loading pipeline completed");
    }

    public static void Tick()
    {
        Scene activeScene = SceneManager.GetActiveScene();
        string activeSceneName = activeScene.name;

        if (_hasPendingLoad)
        {
            // The deferred scene became active by some route, so nothing is left to release.
            if (string.Equals(activeSceneName, _pendingSceneName, StringComparison.Ordinal))
            {
                ClearPendingLoad();
            }
            else if (LoadingStageManager.PipelineCompleted && Time.unscaledTime >= _nextPendingRetryTime)
            {
                // After the pipeline completes, the watchdog takes over when the replayed
                // operation is missing, finished without the scene becoming active, or still
                // running past its 8-second deadline. Example: a release at t=10 gives deadline
                // 18, so at t=18 with another scene active the fallback starts. If no release ever
                // happened, the operation is null and the fallback starts on the first qualifying
                // frame.
                bool pendingTimedOut = _pendingOperation != null && !IsOperationDone(_pendingOperation) && Time.unscaledTime >= _pendingOperationDeadline;
                bool pendingDone = _pendingOperation != null && IsOperationDone(_pendingOperation);
                if (pendingTimedOut || pendingDone || _pendingOperation == null)
                {
                    string? sceneName = _pendingSceneName;
                    _pendingOperation = null;
                    DiagnosticLog.Warning("SceneManagerHook: deferred load of '" + sceneName + "' did not activate its destination; switching to the direct-load watchdog.");
                    RequestFallbackLoad(sceneName, "deferred multiplayer load watchdog");
                    // The pending record stays, so this check repeats every 2 seconds;
                    // RequestFallbackLoad with the same name keeps its state and throttles itself.
                    _nextPendingRetryTime = Time.unscaledTime + FallbackRetryIntervalSeconds;
                }
            }
        }

        if (!string.IsNullOrEmpty(_fallbackSceneName))
        {
            if (string.Equals(activeSceneName, _fallbackSceneName, StringComparison.Ordinal))
            {
                ClearFallbackLoad();
                return;
            }

            // A running fallback gets 8 seconds. A finished one that did not activate the scene,
            // or a call that failed, is retried once the 2-second retry time set by
            // StartFallbackLoad has passed.
            bool fallbackTimedOut = _fallbackOperation != null && !IsOperationDone(_fallbackOperation) && Time.unscaledTime >= _fallbackOperationDeadline;
            bool fallbackDone = _fallbackOperation != null && IsOperationDone(_fallbackOperation);
            if ((_fallbackOperation == null || fallbackTimedOut || fallbackDone) && Time.unscaledTime >= _nextFallbackRetryTime)
            {
                _fallbackOperation = null;
                StartFallbackLoad(_fallbackSceneName, "watchdog retry");
            }
        }
    }

    public static void RequestFallbackLoad(string sceneName, string reason)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return;
        }

        if (string.Equals(SceneManager.GetActiveScene().name, sceneName, StringComparison.Ordinal))
        {
            ClearFallbackLoad();
            return;
        }

        // A new scene name starts over, with the attempt count cleared and retry time 0, so it
        // loads at once. The same name keeps its count and retry timer.
        if (!string.Equals(_fallbackSceneName, sceneName, StringComparison.Ordinal))
        {
            ClearFallbackLoad();
            _fallbackSceneName = sceneName;
            _nextFallbackRetryTime = 0.0f;
        }

        // An unfinished operation for the scene is left to run, and Tick decides when it has
        // stalled.
        if (_fallbackOperation != null && !IsOperationDone(_fallbackOperation))
        {
            return;
        }

        if (Time.unscaledTime < _nextFallbackRetryTime)
        {
            return;
        }

        StartFallbackLoad(sceneName, reason);
    }

    public static void ResetForNewLoad()
    {
        ClearPendingLoad();
        ClearFallbackLoad();
    }

    public static void CancelPendingLoad()
    {
        ClearPendingLoad();
        ClearFallbackLoad();
    }

    public static void OnSceneLoaded(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName))
        {
            return;
        }

        // Only a matching name clears each record; loading some other scene leaves both records in
        // place.
        if (_hasPendingLoad && string.Equals(sceneName, _pendingSceneName, StringComparison.Ordinal))
        {
            ClearPendingLoad();
        }

        if (!string.IsNullOrEmpty(_fallbackSceneName) && string.Equals(sceneName, _fallbackSceneName, StringComparison.Ordinal))
        {
            ClearFallbackLoad();
        }
    }

    private static void TryReleasePendingLoad(string reason)
    {
        if (!_hasPendingLoad || string.IsNullOrEmpty(_pendingSceneName))
        {
            return;
        }

        if (string.Equals(SceneManager.GetActiveScene().name, _pendingSceneName, StringComparison.Ordinal))
        {
            ClearPendingLoad();
            return;
        }

        // A replayed operation that is still in progress is not started again.
        if (_pendingOperation != null && !IsOperationDone(_pendingOperation))
        {
            return;
        }

        // Holds off a retry for 0.5 s after a failed call, and after a started call until its
        // deadline.
        if (Time.unscaledTime < _nextPendingRetryTime)
        {
            return;
        }

        string sceneName = _pendingSceneName;
        DiagnosticLog.Info("SceneManagerHook: releasing deferred world load of '" + sceneName + "' (" + reason + ").");
        _releasing = true;
        try
        {
            // This LoadSceneAsync(string) call also goes through the prefix; _releasing, set just
            // above, makes it pass.
            _pendingOperation = SceneManager.LoadSceneAsync(sceneName);
            if (_pendingOperation == null)
            {
                _nextPendingRetryTime = Time.unscaledTime + FailedCallRetryIntervalSeconds;
                DiagnosticLog.Warning("SceneManagerHook: deferred load returned no operation; retrying.");
                return;
            }

            _pendingOperationDeadline = Time.unscaledTime + PendingOperationTimeoutSeconds;
            // No second release is attempted before the deadline; after it, Tick hands the scene
            // to the fallback instead.
            _nextPendingRetryTime = _pendingOperationDeadline;
        }
        catch (Exception ex)
        {
            _pendingOperation = null;
            _nextPendingRetryTime = Time.unscaledTime + FailedCallRetryIntervalSeconds;
            DiagnosticLog.Warning("SceneManagerHook: release load threw: " + ex.GetType().Name + ": " + ex.Message + "; retrying.");
        }
        finally
        {
            // Reset in finally so that a throwing load cannot leave the prefix letting every call
            // through.
            _releasing = false;
        }
    }

    private static void StartFallbackLoad(string sceneName, string reason)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            return;
        }

        if (string.Equals(SceneManager.GetActiveScene().name, sceneName, StringComparison.Ordinal))
        {
            ClearFallbackLoad();
            return;
        }

        try
        {
            // Uses the two-argument overload, which the prefix does not patch, so no veto applies.
            _fallbackOperation = SceneManager.LoadSceneAsync(sceneName, LoadSceneMode.Single);
            // Counts calls that returned, null included; a throwing call is not counted, and only
            // ClearFallbackLoad resets the count.
            _fallbackAttempts++;
            _nextFallbackRetryTime = Time.unscaledTime + FallbackRetryIntervalSeconds;

            if (_fallbackOperation == null)
            {
                DiagnosticLog.Warning("SceneManagerHook: direct scene-load recovery returned no operation for '" + sceneName + "' (" + reason + "); retry scheduled.");
                _fallbackOperationDeadline = Time.unscaledTime;
                return;
            }

            _fallbackOperationDeadline = Time.unscaledTime + PendingOperationTimeoutSeconds;
            DiagnosticLog.Warning("SceneManagerHook: direct scene-load recovery started for '" + sceneName + "' (attempt " + _fallbackAttempts + ", " + reason + ").");
        }
        catch (Exception ex)
        {
            _fallbackOperation = null;
            _nextFallbackRetryTime = Time.unscaledTime + FallbackRetryIntervalSeconds;
            _fallbackOperationDeadline = Time.unscaledTime;
            DiagnosticLog.Warning("SceneManagerHook: direct scene-load recovery failed for '" + sceneName + "': " + ex.GetType().Name + ": " + ex.Message + "; retry scheduled.");
        }
    }

    private static bool IsOperationDone(AsyncOperation operation)
    {
        // A null or throwing operation counts as done, so the watchdogs retry instead of waiting
        // on it indefinitely.
        if (operation == null)
        {
            return true;
        }

        try
        {
            return operation.isDone;
        }
        catch
        {
            return true;
        }
    }

    private static void ClearPendingLoad()
    {
        _hasPendingLoad = false;
        _pendingSceneName = null;
        _pendingOperation = null;
        _pendingOperationDeadline = 0.0f;
        _nextPendingRetryTime = 0.0f;
    }

    private static void ClearFallbackLoad()
    {
        _fallbackSceneName = null;
        _fallbackOperation = null;
        _fallbackOperationDeadline = 0.0f;
        _nextFallbackRetryTime = 0.0f;
        _fallbackAttempts = 0;
    }

    private static void PatchAsyncString(Harmony harmony)
    {
        try
        {
            // Reflection selects exactly the single-string overload; the other LoadSceneAsync
            // overloads are left unpatched.
            MethodInfo? target = typeof(SceneManager).GetMethod(
                "LoadSceneAsync",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new[] { typeof(string) },
                null);
            if (target == null)
            {
                DiagnosticLog.Warning("SceneManagerHook: SceneManager.LoadSceneAsync(string) not found.");
                return;
            }

            var pre = new HarmonyMethod(typeof(SceneManagerHook).GetMethod(
                nameof(LoadSceneAsyncStringPrefix),
                BindingFlags.Static | BindingFlags.NonPublic));
            // If patching fails, it is only logged, and loads then proceed without being held.
            harmony.Patch(target, prefix: pre);
            DiagnosticLog.Info("SceneManagerHook: patched SceneManager.LoadSceneAsync(string) (veto).");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("SceneManagerHook: LoadSceneAsync(string) patch failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Harmony prefix: returning true runs the original method, while returning false skips it and
    /// the caller receives __result.
    /// </summary>
    private static bool LoadSceneAsyncStringPrefix(string sceneName, ref AsyncOperation? __result)
    {
        if (_releasing)
        {
            return true;
        }

        if (string.IsNullOrEmpty(sceneName))
        {
            return true;
        }

        // A load is held only when the loading scene is not idle, the pipeline has not completed,
        // and the name exactly matches the loading scene's target; every other load passes.
        if (MultiplayerLoadingScene.State == MultiplayerLoadingScene.LoadState.Idle)
        {
            return true;
        }

        if (LoadingStageManager.PipelineCompleted)
        {
            return true;
        }

        string? target = MultiplayerLoadingScene.TargetSceneName;
        if (string.IsNullOrEmpty(target))
        {
            return true;
        }

        if (!string.Equals(sceneName, target, StringComparison.Ordinal))
        {
            return true;
        }

        // Recording resets the replay fields, so a repeated blocked call starts a fresh pending
        // load for the same name.
        _blockedCount++;
        _hasPendingLoad = true;
        _pendingSceneName = sceneName;
        _pendingOperation = null;
        _pendingOperationDeadline = 0.0f;
        _nextPendingRetryTime = 0.0f;
        DiagnosticLog.Info("SceneManagerHook: BLOCKED LoadSceneAsync('" + sceneName + "') until FinishingUp completes. (block #" + _blockedCount + ")");

        try
        {
            // The caller gets the AsyncOperation of Resources.UnloadUnusedAssets, which does not
            // load the scene; if that call throws, the caller gets null.
            __result = Resources.UnloadUnusedAssets();
        }
        catch
        {
            __result = null;
        }
        return false;
    }

    /// <summary>
    /// Total number of blocked calls, used only in the log message.
    /// </summary>
    private static int _blockedCount;
}
