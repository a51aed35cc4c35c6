/*
 * Keeps non-host clients in step with the host when the story's BlackScreen transition heads into
 * the target scene. The host announces the transition over a custom RPC with a fresh id, either
 * from a Harmony prefix on BlackScreen.NextLevel or from OnSceneLoaded. Each client filters the
 * message by sender, id and scene, then replays NextLevel locally, leaves the transition to the
 * coordinated loading pipeline, or requests a direct fallback load. Tick, when polled, runs a
 * client watchdog on the shared static fields: it retries fallback loads until the destination is
 * active, then force-releases a lingering black screen and clears the watch. Initialize patches
 * once, and Configure rebinds the dispatcher and resets the watch timers.
 */
using System;
using System.Reflection;
using System.Text.Json;
using MiSideMultiplayer.Runtime;
using MiSideMultiplayer.Runtime.Loading;
using MiSideMultiplayer.Runtime.Lobby;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer
{
    // Story scenes intentionally use the original BlackScreen transition. Follow
    // that transition exactly and give non-originating clients a bounded recovery
    // if their independently authored opening takes too long to become ready.
    internal static class StorySceneTransitionSync
    {
        /// <summary>
        /// The JSON payload of the announcement. Its members are public fields, so they serialize
        /// only because JsonOptions sets IncludeFields.
        /// </summary>
        private sealed class TransitionMessage
        {
            public string senderId;
            public string transitionId;
            public string sceneName;
        }

        /// <summary>
        /// The only destination that triggers sync. Both the host prefix and the client handler
        /// compare against it ordinally, so case must match exactly.
        /// </summary>
        private const string TargetScene = "Scene 5 - StartHorror";
        private const string TransitionEvent = "miside.scene.story-transition";
        /// <summary>
        /// Seconds of unscaled time from receiving the announcement to the first direct fallback
        /// load when the loading pipeline is not involved.
        /// </summary>
        private const float StoryLoadFallbackDelay = 8.0f;
        /// <summary>
        /// Used instead of the shorter delay when the coordinated pipeline was already loading the
        /// target, since that pipeline gets first chance to finish.
        /// </summary>
        private const float CoordinatedLoadFallbackDelay = 20.0f;
        private const float SceneLoadRetryInterval = 2.0f;
        /// <summary>
        /// Once the destination is active, the black screen is released no sooner than this many
        /// seconds later, and no later than the window below.
        /// </summary>
        private const float BlackScreenRecoveryDelay = 2.0f;
        private const float BlackScreenRecoveryInterval = 0.2f;
        private const float BlackScreenRecoveryWindow = 10.0f;
        /// <summary>
        /// Case-insensitive names let payloads with differently cased keys still bind to the
        /// lowercase fields.
        /// </summary>
        private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = true
        };
        private static RpcDispatcher _dispatcher;
        private static string _localPlayerId;
        /// <summary>
        /// Host-side marker of the last announced scene, so the prefix and OnSceneLoaded do not
        /// announce the same arrival twice.
        /// </summary>
        private static string _lastHostTransitionScene;
        /// <summary>
        /// The last accepted transition id. Repeated deliveries of one announcement are ignored by
        /// comparing against it.
        /// </summary>
        private static string _lastClientTransitionId;
        /// <summary>
        /// The client watch is active while this is non-empty. Tick does nothing when it is null or
        /// empty.
        /// </summary>
        private static string _lastClientTransitionScene;
        private static string _clientTransitionSourceScene;
        /// <summary>
        /// The value -1 marks unset here and in the other float timers. _nextBlackScreenRecoveryAt
        /// is reset to 0 instead.
        /// </summary>
        private static float _clientTransitionStartedAt = -1.0f;
        private static float _nextSceneFallbackAt = -1.0f;
        private static float _nextBlackScreenRecoveryAt;
        private static float _blackScreenRecoveryUntil = -1.0f;
        /// <summary>
        /// True when the multiplayer loading pipeline was already busy with the same target when
        /// the announcement arrived.
        /// </summary>
        private static bool _clientTransitionCoordinated;
        private static bool _blackScreenRecoveryLogged;
        private static bool _initialized;

        public static void Initialize(HarmonyLib.Harmony harmony)
        {
            // Guarded so the patch is applied at most once. The flag is set before patching, so a
            // failed or missing target is not retried later.
            if (_initialized || harmony == null)
            {
                return;
            }
            _initialized = true;

            try
            {
                // Looks up the exact NextLevel(string) overload, public or not, so a prefix is
                // never attached to a different overload.
                MethodInfo target = typeof(BlackScreen).GetMethod(
                    "NextLevel",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(string) },
                    null);
                if (target == null)
                {
                    DiagnosticLog.Warning("StorySceneTransitionSync: BlackScreen.NextLevel(string) not found.");
                    return;
                }
                // The prefix is resolved by name through reflection, so renaming NextLevelPrefix
                // would break the patch.
                HarmonyLib.HarmonyMethod prefix = new HarmonyLib.HarmonyMethod(
                    typeof(StorySceneTransitionSync).GetMethod("NextLevelPrefix", BindingFlags.Static | BindingFlags.NonPublic));
                harmony.Patch(target, prefix: prefix);
                DiagnosticLog.Info("StorySceneTransitionSync: patched BlackScreen.NextLevel(string).");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("StorySceneTransitionSync: patch failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        public static void Configure(RpcDispatcher dispatcher, string localPlayerId)
        {
            // Unsubscribes the previous dispatcher first, so reconfiguring does not leave two
            // handlers receiving each message.
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived -= OnCustomMessage;
            }
            _dispatcher = dispatcher;
            _localPlayerId = localPlayerId ?? string.Empty;
            // Resets the watch timers and flags to their sentinels. The last client transition id
            // is kept, so an already handled announcement is still ignored.
            _clientTransitionSourceScene = null;
            _clientTransitionStartedAt = -1.0f;
            _nextSceneFallbackAt = -1.0f;
            _blackScreenRecoveryUntil = -1.0f;
            _clientTransitionCoordinated = false;
            _blackScreenRecoveryLogged = false;
            if (_dispatcher != null)
            {
                _dispatcher.CustomMessageReceived += OnCustomMessage;
            }
        }

        // Hook the start of the original BlackScreen transition so the host
        // can announce it before the load begins.
        private static void NextLevelPrefix(string level)
        {
            // The prefix returns void, so the original NextLevel always runs. Only a connected
            // host heading to the target scene broadcasts.
            if (!string.Equals(level, TargetScene, StringComparison.Ordinal) || !IsConnectedHost())
            {
                return;
            }
            BroadcastTransition(level);
        }

        // Seeing the loaded target scene covers cases that missed the prefix.
        public static void OnSceneLoaded(string sceneName)
        {
            if (!string.Equals(sceneName, TargetScene, StringComparison.Ordinal))
            {
                // Example: a host moving from a story scene through SceneLoading into the target
                // keeps the marker through SceneLoading. OnSceneLoaded for the target then sees a
                // match and does not announce again.
                if (!string.Equals(sceneName, "SceneLoading", StringComparison.Ordinal))
                {
                    // Keep the marker through the loading scene so the host
                    // load still counts as one transition.
                    _lastHostTransitionScene = null;
                }
                if (string.Equals(sceneName, "SceneMenu", StringComparison.Ordinal) && !IsCoordinatedTransitionPending())
                {
                    // Returning to the menu ends any pending watch.
                    ClearClientTransitionWatch();
                }
                return;
            }
            // Covers arrivals that did not pass through the patched prefix. The marker comparison
            // prevents a second announcement after the prefix already sent one.
            if (IsConnectedHost() && _dispatcher != null && !string.Equals(_lastHostTransitionScene, sceneName, StringComparison.Ordinal))
            {
                BroadcastTransition(sceneName);
            }
            // A client that reaches the watched destination starts the release timers here rather
            // than waiting for Tick to notice.
            if (!MitaHost.IsHost && string.Equals(_lastClientTransitionScene, sceneName, StringComparison.Ordinal))
            {
                BeginBlackScreenRecovery(sceneName);
            }
        }

        // Last-resort client recovery: release a stuck black screen once the
        // destination is active, and fall back to a direct scene load if the
        // destination does not become active in time.
        public static void Tick()
        {
            // Only non-host clients with an active watch run the watchdog.
            if (MitaHost.IsHost || string.IsNullOrEmpty(_lastClientTransitionScene))
            {
                return;
            }

            string active = SceneManager.GetActiveScene().name;
            if (string.Equals(active, _lastClientTransitionScene, StringComparison.Ordinal))
            {
                // Starts the timers if the destination became active without OnSceneLoaded having
                // started them.
                if (_blackScreenRecoveryUntil < 0.0f)
                {
                    BeginBlackScreenRecovery(active);
                }
                float now = Time.unscaledTime;
                bool recoveryExpired = now >= _blackScreenRecoveryUntil;
                // The coordinator releases its own loading screen. Never remove
                // a shared overlay while that pipeline is still clearing it.
                if (MultiplayerLoadingScene.State != MultiplayerLoadingScene.LoadState.Idle && !recoveryExpired)
                {
                    // Pushes the earliest release 0.25s ahead, so the overlay is never released in
                    // the same frame the pipeline goes idle.
                    _nextBlackScreenRecoveryAt = now + 0.25f;
                    return;
                }
                // Release the overlay once the recovery delay has passed or the
                // recovery window has expired.
                if (now >= _nextBlackScreenRecoveryAt || recoveryExpired)
                {
                    // Example: recovery begins at t=100, so release happens at t>=102 if the
                    // pipeline is idle. If the pipeline stays busy until t=110, the window expiry
                    // forces the release then.
                    ForceReleaseBlackScreen();
                    // Clearing after one release stops the watchdog, so the overlay is not
                    // released again on later ticks.
                    ClearClientTransitionWatch();
                }
                return;
            }
            // A client back at the menu, with no coordinated load pending, drops the watch.
            if (string.Equals(active, "SceneMenu", StringComparison.Ordinal) &&
                !IsCoordinatedTransitionPending())
            {
                ClearClientTransitionWatch();
                return;
            }
            // Applies only when the active scene is neither SceneLoading, nor the recorded source
            // scene, nor the destination (which was handled above).
            if (!IsCoordinatedTransitionPending() && !string.Equals(active, "SceneLoading", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(_clientTransitionSourceScene)
                && !string.Equals(active, _clientTransitionSourceScene, StringComparison.Ordinal))
            {
                // The client moved on to another scene; stop watching.
                ClearClientTransitionWatch();
                return;
            }
            // While a coordinated load is still in SceneLoading and its pipeline is unfinished,
            // the client waits up to CoordinatedLoadFallbackDelay from the announcement.
            if (string.Equals(active, "SceneLoading", StringComparison.Ordinal)
                && IsCoordinatedTransitionPending()
                && !LoadingStageManager.PipelineCompleted
                && Time.unscaledTime - _clientTransitionStartedAt < CoordinatedLoadFallbackDelay)
            {
                return;
            }
            // Once the pipeline reports completion, the fallback moves to at most 2s away.
            // Example: an announcement at t=50 sets a deadline of 70, and completion at t=55 pulls
            // it to 57.
            if (IsCoordinatedTransitionPending()
                && LoadingStageManager.PipelineCompleted
                && _nextSceneFallbackAt > Time.unscaledTime + 2.0f)
            {
                _nextSceneFallbackAt = Time.unscaledTime + 2.0f;
            }
            // Retries a direct load every 2 seconds until the destination becomes active.
            if (Time.unscaledTime >= _nextSceneFallbackAt)
            {
                DiagnosticLog.Warning("StorySceneTransitionSync: destination '" + _lastClientTransitionScene + "' is still not active after host GO; requesting direct scene-load recovery.");
                SceneManagerHook.RequestFallbackLoad(_lastClientTransitionScene, "host-authoritative story transition watchdog");
                _nextSceneFallbackAt = Time.unscaledTime + 2.0f;
            }
        }

        private static void OnCustomMessage(string eventName, string json)
        {
            // The host ignores its own broadcasts. Only clients act on announcements.
            if (eventName != TransitionEvent || MitaHost.IsHost)
            {
                return;
            }
            try
            {
                TransitionMessage message = JsonSerializer.Deserialize<TransitionMessage>(json, JsonOptions);
                // Accepts only payloads sent by the known host id, with a non-blank transition id,
                // for the target scene.
                if (message == null || message.senderId != MitaHost.HostPlayerId
                    || string.IsNullOrWhiteSpace(message.transitionId)
                    || !string.Equals(message.sceneName, TargetScene, StringComparison.Ordinal))
                {
                    return;
                }
                if (_lastClientTransitionId == message.transitionId)
                {
                    return;
                }
                _lastClientTransitionId = message.transitionId;
                _lastClientTransitionScene = message.sceneName;
                // The scene the client was in at announcement time. Tick uses it to tell whether
                // the client has since moved elsewhere.
                string sourceScene = SceneManager.GetActiveScene().name;
                _clientTransitionSourceScene = sourceScene;
                _clientTransitionStartedAt = Time.unscaledTime;
                // Coordinated only if the pipeline is busy and aimed at this same scene, and Tick
                // rechecks both through IsCoordinatedTransitionPending.
                _clientTransitionCoordinated =
                    MultiplayerLoadingScene.State != MultiplayerLoadingScene.LoadState.Idle &&
                    string.Equals(MultiplayerLoadingScene.TargetSceneName, message.sceneName, StringComparison.Ordinal);
                _nextSceneFallbackAt = Time.unscaledTime + (_clientTransitionCoordinated
                    ? CoordinatedLoadFallbackDelay : StoryLoadFallbackDelay);
                _blackScreenRecoveryUntil = -1.0f;
                _blackScreenRecoveryLogged = false;

                if (string.Equals(sourceScene, message.sceneName, StringComparison.Ordinal))
                {
                    // A fallback load can beat this custom GO to the client.
                    // If black remains after the original recovery interval,
                    // only then release it locally (never send a second load).
                    BeginBlackScreenRecovery(message.sceneName);
                    return;
                }

                if (_clientTransitionCoordinated)
                {
                    // The coordinated loading pipeline owns this transition.
                    return;
                }

                // FindObjectOfType returns a single active instance or null.
                BlackScreen blackScreen = UnityEngine.Object.FindObjectOfType<BlackScreen>();
                if (blackScreen != null)
                {
                    DiagnosticLog.Info("StorySceneTransitionSync: following host into '" + message.sceneName + "' through BlackScreen.NextLevel.");
                    // Replays the original transition locally. On a client the prefix returns at
                    // once because it is not the host, so no rebroadcast happens.
                    blackScreen.NextLevel(message.sceneName);
                }
                else
                {
                    DiagnosticLog.Warning("StorySceneTransitionSync: BlackScreen was absent; loading '" + message.sceneName + "' directly.");
                    SceneManagerHook.RequestFallbackLoad(message.sceneName, "BlackScreen.NextLevel was unavailable");
                    // With no BlackScreen, the first retry comes 2s later instead of after the
                    // full story delay.
                    _nextSceneFallbackAt = Time.unscaledTime + 2.0f;
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("StorySceneTransitionSync: transition message failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void BroadcastTransition(string sceneName)
        {
            if (_dispatcher == null || !IsConnectedHost())
            {
                return;
            }
            // A new 32-hex-digit id for each announcement, which clients use to drop duplicates.
            string transitionId = Guid.NewGuid().ToString("N");
            // The marker is set before sending, so a failed send still counts as announced for
            // OnSceneLoaded.
            _lastHostTransitionScene = sceneName;
            try
            {
                _dispatcher.SendCustom(TransitionEvent, JsonSerializer.Serialize(new TransitionMessage
                {
                    senderId = _localPlayerId,
                    transitionId = transitionId,
                    sceneName = sceneName
                }, JsonOptions));
                DiagnosticLog.Info("StorySceneTransitionSync: host announced transition '" + transitionId + "' to '" + sceneName + "'.");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("StorySceneTransitionSync: could not announce '" + sceneName + "': " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Sets the watched scene and arms the timers: release no sooner than 2s from now, forced
        /// by 10s from now. It also clears the log flag so this recovery can log once.
        /// </summary>
        private static void BeginBlackScreenRecovery(string sceneName)
        {
            _lastClientTransitionScene = sceneName;
            _blackScreenRecoveryUntil = Time.unscaledTime + BlackScreenRecoveryWindow;
            _nextBlackScreenRecoveryAt = Time.unscaledTime + BlackScreenRecoveryDelay;
            _blackScreenRecoveryLogged = false;
        }
        /// <summary>
        /// True only while the flag captured at announcement time still holds and the pipeline
        /// remains busy with the watched scene. Otherwise the ordinary watchdog rules apply.
        /// </summary>
        private static bool IsCoordinatedTransitionPending()
        {
            return _clientTransitionCoordinated &&
                   MultiplayerLoadingScene.State != MultiplayerLoadingScene.LoadState.Idle &&
                   string.Equals(MultiplayerLoadingScene.TargetSceneName, _lastClientTransitionScene, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the whole watch to its sentinel values. _lastClientTransitionId is kept, so the
        /// same announcement is not acted on again.
        /// </summary>
        private static void ClearClientTransitionWatch()
        {
            _lastClientTransitionScene = null;
            _clientTransitionSourceScene = null;
            _clientTransitionStartedAt = -1.0f;
            _nextSceneFallbackAt = -1.0f;
            _blackScreenRecoveryUntil = -1.0f;
            _nextBlackScreenRecoveryAt = 0.0f;
            _clientTransitionCoordinated = false;
            _blackScreenRecoveryLogged = false;
        }

        /// <summary>
        /// Two independent release attempts, each guarded on its own. Success of either counts, and
        /// the warning is logged at most once for each recovery.
        /// </summary>
        private static void ForceReleaseBlackScreen()
        {
            BlackScreen blackScreen = UnityEngine.Object.FindObjectOfType<BlackScreen>();
            if (blackScreen == null)
            {
                return;
            }
            bool released = false;
            try
            {
                blackScreen.HoldBlack(false, true);
                released = true;
            }
            catch { }
            try
            {
                blackScreen.BlackScreenAlpha(0.0f);
                released = true;
            }
            catch { }
            if (released && !_blackScreenRecoveryLogged)
            {
                DiagnosticLog.Warning("StorySceneTransitionSync: released a stuck black screen after '" + _lastClientTransitionScene + "' loaded.");
                _blackScreenRecoveryLogged = true;
            }
        }
        /// <summary>
        /// Host duties require an active, started session in the host role with the relay
        /// connected.
        /// </summary>
        private static bool IsConnectedHost()
        {
            SessionController session = SessionController.Active;
            return session != null && session.SessionStarted && session.IsHost && MiSideMultiplayerPlugin.IsRelayConnected();
        }
    }
}
