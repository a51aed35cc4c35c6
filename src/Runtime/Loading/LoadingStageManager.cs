using System;
using MiSideMultiplayer.Diagnostics;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Drives the host–client loading pipeline.
    /// 
    /// Lives on a DontDestroyOnLoad GameObject. <see cref="Begin"/> builds a
    /// <see cref="LoadingPipeline"/>, the manager drives its stages once per
    /// frame, and the host broadcasts progress while the pipeline runs and
    /// resends the "done" signal a few times once it has completed.
    /// </summary>
    public sealed class LoadingStageManager : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake and cleared only by the same instance's OnDestroy. While it is null, Begin
        /// does nothing and AbortForSessionExit only resets the static state.
        /// </summary>
        private static LoadingStageManager _instance;

        private LoadingPipeline _pipeline;

        private static bool _localIsHost;
        private static int _expectedClients;

        /// <summary>
        /// Throttles host phase packets to at most one per 0.1 s of unscaled time, about ten per
        /// second.
        /// </summary>
        private float _nextBroadcastTime;
        private const float BroadcastInterval = 0.1f;

        /// <summary>
        /// After completion the host sends done once at once, then DoneResendCount more times 0.5 s
        /// apart. That is five packets, the last about 2 s after the first.
        /// </summary>
        private bool _doneBroadcast;
        private int _doneResendsLeft;
        private float _nextDoneResendTime;
        private const float DoneResendInterval = 0.5f;
        private const int DoneResendCount = 4;

        /// <summary>
        /// -1 never matches a real stage index, so the first Update after Begin always clears the
        /// local ack flag, even for stage 0.
        /// </summary>
        private int _lastSeenStageIndex = -1;

        /// <summary>True once the pipeline has completed locally or the host
        /// has announced that it is done; reset by <see cref="Begin"/> and
        /// <see cref="AbortForSessionExit"/>.</summary>
        public static bool PipelineCompleted { get; private set; }

        /// <summary>
        /// Il2CppInterop needs this native-pointer constructor for a MonoBehaviour type registered
        /// with IL2CPP.
        /// </summary>
        public LoadingStageManager(System.IntPtr ptr) : base(ptr) { }

        // ---- static entry points ---------------------------------------------------

        public static bool IsLocalHost => _localIsHost;

        /// <summary>
        /// Never returns less than 1. Before Begin, or after AbortForSessionExit stores 0, callers
        /// still see one expected player.
        /// </summary>
        public static int ExpectedClientCount()
        {
            return _expectedClients <= 0 ? 1 : _expectedClients;
        }

        /// <summary>Called once the scene transition has been recognised as a
        /// host/client boot. Starts a fresh pipeline.</summary>
        public static void Begin(bool isHost, int expectedClients)
        {
            // Without an instance nothing is reset and no pipeline starts, so the previous
            // session's flags stay as they were.
            if (_instance == null)
            {
                DiagnosticLog.Warning("LoadingStageManager.Begin: no instance. Spawn the manager before calling Begin.");
                return;
            }

            LoadingNetwork.EnsureBound();

            _localIsHost = isHost;
            // Clamped to at least 1. This value feeds the overlay and the host's phase broadcasts.
            _expectedClients = Mathf.Max(1, expectedClients);

            // Arm the post-load world snapshot gate BEFORE the pipeline starts:
            // every player will spawn into the destination world at the end of
            // shared loading, and their cameras must wait for the host's
            // per-world story object state instead of seeing a stale one.
            WorldStoryObjectSync.ArmPostLoadSnapshotGate();

            // Reset per-session state. A new Begin() means a new client/host
            // boot; any pipeline ticking against the previous session's
            // counters would emit progress that looks like ours.
            PipelineCompleted = false;
            LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = false;
            _instance._lastSeenStageIndex = -1;

            // Enter shared multiplayer loading immediately.
            MultiplayerLoadingScene.StartNativeLoad();

            // The order here is the stage index shared with peers and with LoadingPhases.Get.
            // Reordering or inserting a stage changes what each index means on every side. The
            // stage minimums add up to 0.5 + 2 + 1.5 + 2 + 1.5 + 1 + 1 = 9.5 s before completion.
            _instance._pipeline = new LoadingPipeline();
            _instance._pipeline.Add(new StartupLoadingStage());
            _instance._pipeline.Add(new LevelStreamingStage());
            _instance._pipeline.Add(new ActorSetupStage());
            _instance._pipeline.Add(new ActorHandshakeStage());
            _instance._pipeline.Add(new BotSetupStage());
            _instance._pipeline.Add(new ValidationStage());
            _instance._pipeline.Add(new FinishingUpStage());
            // Subscribed on the fresh pipeline only. The replaced pipeline is no longer ticked, so
            // its handler cannot fire from Update.
            _instance._pipeline.OnComplete += _instance.OnPipelineComplete;
            // Cleared so that a second hosted session broadcasts done again instead of being
            // stopped by the previous session's flag.
            _instance._doneBroadcast = false;
            _instance._doneResendsLeft = 0;
            _instance._nextDoneResendTime = 0f;

            // Seed the overlay with stage 0 before the pipeline starts, so it
            // never shows a stale phase from a previous session.
            var firstPhase = LoadingPhases.Get(0);
            if (firstPhase != null)
            {
                MultiplayerLoadingScene.ApplyPhase(
                    0, firstPhase.Id, 0f, 0, _expectedClients,
                    firstPhase.FriendlyName, firstPhase.StatusName);
            }

            DiagnosticLog.Info($"LoadingStageManager: pipeline started (host={isHost}, expected={_expectedClients}).");

            // Started last so that the completion handler, the reset flags and the seeded overlay
            // are in place before the first stage runs.
            _instance._pipeline.Start();
        }

        /// <summary>
        /// Ignored when no pipeline is running: before Begin, after AbortForSessionExit, or after
        /// this client was dropped.
        /// </summary>
        public void OnClientReady(string playerId, int stageIndex)
        {
            if (_pipeline == null) return;
            _pipeline.NotifyClientReady(stageIndex, playerId);
        }

        public void OnServerStageFinished(int stageIndex)
        {
            if (_pipeline == null) return;
            _pipeline.NotifyStageFinished(stageIndex);
        }

        /// <summary>Called by the network observer when a phase-progress
        /// broadcast arrives.</summary>
        public void OnPhaseBroadcast(int stageIndex, string phaseId, float progress, int readyCount, int expectedCount, string friendlyName, string statusName)
        {
            // A client learns the player count from the host's broadcast. It is clamped locally,
            // but the overlay gets the value as received.
            _expectedClients = Mathf.Max(1, expectedCount);
            MultiplayerLoadingScene.ApplyPhase(stageIndex, phaseId, progress, readyCount, expectedCount, friendlyName, statusName);

            // The host owns the authoritative phase. On the client, sync the
            // local pipeline to the host's phase.
            if (_pipeline != null)
            {
                _pipeline.AdvanceToHostStage(stageIndex);
            }
        }

        /// <summary>Called by the network observer when the host announces the
        /// pipeline is complete.</summary>
        public void OnDone()
        {
            // The host's done also ends a client's last stage, which would otherwise keep
            // resending its ready.
            if (!_localIsHost) _pipeline = null;

            // Done arrives up to five times, and the host also completes locally. Only the first
            // call releases the scene-load gates; repeats only re-check the overlay.
            if (!PipelineCompleted)
            {
                PipelineCompleted = true;
                WorldStoryObjectSync.NotifyLoadingGoReceived();
                SceneManagerHook.ReleasePendingLoad();
                SceneLoadingHook.AllowLoad();
            }

            // While the post-load snapshot gate holds the overlay, ReleaseWorldSyncOverlay closes
            // it later instead of this call.
            if (WorldStoryObjectSync.ShouldHoldLoadingOverlay)
            {
                DiagnosticLog.Info("LoadingStageManager: keeping multiplayer overlay up until the destination world snapshot is applied.");
                return;
            }

            MultiplayerLoadingScene.Abort();
        }

        /// <summary>Releases the loading UI after the multiplayer-only post-load
        /// snapshot needed by the arriving player has been applied.</summary>
        public static void ReleaseWorldSyncOverlay()
        {
            MultiplayerLoadingScene.Abort();
        }

        /// <summary>Immediately releases every loading gate and UI used by the
        /// manager without waiting for peer completion or load acknowledgements.
        /// Call this immediately before destroying a multiplayer world.</summary>
        public static void AbortForSessionExit()
        {
            // Each release is guarded on its own, so one throwing hook cannot stop the other gates
            // and the overlay from being released.
            try { WorldStoryObjectSync.CancelPostLoadSnapshotGate(); } catch { }
            try { SceneManagerHook.CancelPendingLoad(); } catch { }
            try { SceneLoadingHook.CancelNativeTeardown(); } catch { }

            if (_instance != null)
            {
                // Detach the running pipeline from Update before abandoning the
                // static session.
                _instance._pipeline = null;
                // Cleared so that a later Begin does not resume done resends left over from this
                // session.
                _instance._doneBroadcast = false;
                _instance._doneResendsLeft = 0;
                _instance._nextDoneResendTime = 0f;
                _instance._lastSeenStageIndex = -1;
            }

            PipelineCompleted = false;
            _localIsHost = false;
            // Stored as 0, which ExpectedClientCount reports as 1.
            _expectedClients = 0;
            LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = false;

            try { MultiplayerLoadingScene.Abort(); } catch { }
        }

        /// <summary>
        /// A timeoutSeconds of zero or less leaves the duration out of the log. The pipeline is
        /// dropped before OnDone, so Update stops ticking stages.
        /// </summary>
        public void OnParticipantDropped(int timeoutSeconds)
        {
            string timeoutText = timeoutSeconds > 0
                ? $" after {timeoutSeconds} seconds"
                : string.Empty;
            DiagnosticLog.Warning($"LoadingStageManager: relay removed this client{timeoutText} for missing a loading-stage acknowledgement; releasing the multiplayer load.");
            _pipeline = null;
            OnDone();
        }

        // ---- MonoBehaviour ---------------------------------------------------------

        private void Awake()
        {
            gameObject.name = "MiSideMultiplayer.Loading";
            // Kept across scene loads. A second instance takes over _instance, and the older one's
            // OnDestroy then leaves it in place.
            DontDestroyOnLoad(gameObject);
            _instance = this;

            LoadingNetwork.Bind(this);
        }

        private void OnDestroy()
        {
            LoadingNetwork.Unbind();
            if (_instance == this) _instance = null;
        }

        private void Update()
        {
            if (_pipeline == null) return;

            // Unscaled time keeps the pipeline and every stage timer running while the game's time
            // scale is zero.
            _pipeline.Tick(Time.unscaledDeltaTime);

            // Reset the per-phase ack flag the moment the pipeline crosses into
            // a new phase, so the ready-count display does not carry the
            // previous phase's local acknowledgement over.
            int curIdx = _pipeline.CurrentIndex;
            if (curIdx != _lastSeenStageIndex)
            {
                _lastSeenStageIndex = curIdx;
                LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = false;
            }

            // Only the host broadcasts, and only while the pipeline runs. Clients update the
            // overlay from those broadcasts.
            if (_localIsHost && _pipeline.IsRunning)
            {
                BroadcastProgress();
            }

            // Resends stop after DoneResendCount whether or not any peer received one.
            // AbortForSessionExit or a new Begin clears them sooner.
            if (_localIsHost && _doneBroadcast && _doneResendsLeft > 0
                && Time.unscaledTime >= _nextDoneResendTime)
            {
                _doneResendsLeft--;
                _nextDoneResendTime = Time.unscaledTime + DoneResendInterval;
                LoadingNetwork.SendDone();
            }
        }

        // ---- private ---------------------------------------------------------------

        private void BroadcastProgress()
        {
            if (Time.unscaledTime < _nextBroadcastTime) return;
            _nextBroadcastTime = Time.unscaledTime + BroadcastInterval;

            var def = LoadingPhases.Get(_pipeline.CurrentIndex);
            // With no phase definition for the current index, nothing is sent this interval.
            if (def == null) return;

            var stage = _pipeline.GetStageAt(_pipeline.CurrentIndex);
            float progress = stage != null ? stage.GetProgress() : 0f;
            // Stages that are not barriers report every expected player as ready.
            int ready = _expectedClients;
            if (stage is ServerAwaitLoadingStage await)
            {
                ready = await.ReadyCount;
            }
            // The host's own ack is mirrored into the local flag here as well as in SendReady.
            if (stage is ServerAwaitLoadingStage awaitStage && awaitStage.HasLocalClientAcked)
            {
                LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = true;
            }
            LoadingNetwork.SendPhase(_pipeline.CurrentIndex, def.Id, progress, ready, _expectedClients, def.FriendlyName, def.StatusName);
        }

        private void OnPipelineComplete()
        {
            // Keeps the gates from being released twice, including when OnDone already released
            // them.
            if (PipelineCompleted) return;
            PipelineCompleted = true;
            WorldStoryObjectSync.NotifyLoadingGoReceived();
            SceneManagerHook.ReleasePendingLoad();
            // Release any IL2CPP load triggered while the gate was closed.
            // Safe even if the pipeline completed without one being pending.
            SceneLoadingHook.AllowLoad();

            // Clients only release their gates; sending done is left to the host.
            if (!_localIsHost) return;
            if (_doneBroadcast) return;
            _doneBroadcast = true;

            // Every player finished the last stage: the overlay, held up until the world snapshot,
            // shows them all loaded instead of the count the stage started with.
            var last = LoadingPhases.Get(LoadingPhases.Count - 1);
            LoadingNetwork.SendPhase(LoadingPhases.Count - 1, last.Id, 1f, _expectedClients, _expectedClients, last.FriendlyName, last.StatusName);

            // Tell every remaining peer that loading is done, and resend the
            // signal a few times in case a packet is lost.
            LoadingNetwork.SendDone();
            _doneResendsLeft = DoneResendCount;
            _nextDoneResendTime = Time.unscaledTime + DoneResendInterval;
            DiagnosticLog.Info("LoadingStageManager: host pipeline complete; broadcast done; released deferred scene load.");
        }
    }
}
