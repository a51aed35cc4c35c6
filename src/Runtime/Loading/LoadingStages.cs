using System;
using MiSideMultiplayer.Diagnostics;
using MiSideMultiplayer.Networking;
using MiSideMultiplayer.Runtime.Sync;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Local first stage that does not wait for peers: it clears world caches,
    /// waits until the multiplayer loading overlay has been shown for a short
    /// moment (or gives up after a timeout), then announces that it is waiting
    /// for players and finishes.
    /// </summary>
    internal sealed class StartupLoadingStage : LoadingStage
    {
        private bool _done;
        private bool _sawLoadingOverlay;
        private bool _waitingAnnounced;
        private float _startedAt;
        private float _overlayShownAt;

        /// <summary>
        /// Startup lasts at least 0.5 s from its start and 0.25 s after the overlay first rendered.
        /// If the overlay never renders, it ends at 5 s.
        /// </summary>
        private const float MinimumVisibleSeconds = 0.25f;
        private const float PreflightProgressSeconds = 0.5f;
        private const float OverlayWaitTimeoutSeconds = 5f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _done = false;
            _sawLoadingOverlay = false;
            _waitingAnnounced = false;
            // Reset on each initialize so the timers count from when this stage became current.
            _startedAt = UnityEngine.Time.unscaledTime;
            _overlayShownAt = 0f;
        }

        public override void ExecuteLoadingStage()
        {
            // Runs synchronously. _done is set whether or not cache clearing threw, so startup
            // never waits on it.
            PrepareMultiplayerState();
        }

        private void PrepareMultiplayerState()
        {
            try
            {
                DiagnosticLog.Info("StartupLoadingStage: clearing world caches.");
                // These caches are rediscovered while the multiplayer black
                // screen is active.
                try { MitaSceneCache.Invalidate(); }
                catch { }
                try { WorldOccupancyGuard.Invalidate(); }
                catch { }
                _done = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("StartupLoadingStage: " + ex.Message);
                _done = true;
            }
        }

        /// <summary>
        /// Progress has two bands. It rises from 0 to 0.75 over the first 0.5 s. It then rises to
        /// 1.0 over the 0.25 s after the later of the overlay appearing and the end of preflight.
        /// Example, with the overlay shown at 0.2 s: 0.6 at 0.4 s, 0.75 at 0.5 s, 0.875 at 0.625 s
        /// and 1.0 at 0.75 s. Progress stays at 0.75 while the overlay has not rendered.
        /// </summary>
        public override float GetProgress()
        {
            if (!_done) return 0f;
            float preflightFraction = Mathf.Clamp01(
                (UnityEngine.Time.unscaledTime - _startedAt) / PreflightProgressSeconds);
            if (!_sawLoadingOverlay || preflightFraction < 1f)
            {
                return 0.75f * preflightFraction;
            }

            float visibilityFraction = Mathf.Clamp01(
                (UnityEngine.Time.unscaledTime - Mathf.Max(_overlayShownAt, _startedAt + PreflightProgressSeconds))
                / MinimumVisibleSeconds);
            // The upper band's width is MinimumVisibleSeconds itself, so the ceiling is 0.75 +
            // 0.25 = 1.0. Changing that constant also changes the ceiling.
            return 0.75f + MinimumVisibleSeconds * visibilityFraction;
        }

        public override void Tick(float dt)
        {
            TryCompleteStartup();
        }

        private void TryCompleteStartup()
        {
            // Shows local progress with zero players ready on every tick until the waiting screen
            // appears. This does not depend on host broadcasts.
            if (!_waitingAnnounced) PublishLocalProgress();
            // IsFinished stops a second finish on later ticks.
            if (!_done || IsFinished) return;

            if (!_sawLoadingOverlay && MultiplayerLoadingScene.HasRendered)
            {
                _sawLoadingOverlay = true;
                _overlayShownAt = UnityEngine.Time.unscaledTime;
                DiagnosticLog.Info("StartupLoadingStage: multiplayer loading overlay is ready.");
            }

            if (_sawLoadingOverlay)
            {
                // Both conditions must hold. With the overlay shown at 0.1 s the stage finishes at
                // 0.5 s; with it shown at 0.4 s it finishes at 0.65 s.
                if (UnityEngine.Time.unscaledTime >= _startedAt + PreflightProgressSeconds
                    && UnityEngine.Time.unscaledTime - _overlayShownAt >= MinimumVisibleSeconds)
                {
                    AnnounceWaitingForPlayers();
                    FinishLoadingStage();
                }
                return;
            }

            // Counted from the stage start, not from the overlay.
            if (UnityEngine.Time.unscaledTime - _startedAt >= OverlayWaitTimeoutSeconds)
            {
                DiagnosticLog.Warning("StartupLoadingStage: loading overlay did not appear; continuing.");
                AnnounceWaitingForPlayers();
                FinishLoadingStage();
            }
        }

        private void PublishLocalProgress()
        {
            var phase = LoadingPhases.Get(0);
            if (phase == null) return;
            MultiplayerLoadingScene.ApplyPhase(
                0, phase.Id, GetProgress(), 0, LoadingStageManager.ExpectedClientCount(),
                phase.FriendlyName, phase.StatusName);
        }

        private void AnnounceWaitingForPlayers()
        {
            // Both finish paths call this. The flag also stops PublishLocalProgress from
            // overwriting the waiting screen.
            if (_waitingAnnounced) return;
            _waitingAnnounced = true;
            MultiplayerLoadingScene.ShowWaitingForPlayers(LoadingStageManager.ExpectedClientCount());
            DiagnosticLog.Info("StartupLoadingStage: preflight complete; waiting for players.");
        }
    }

    /// <summary>
    /// Barrier stage. The host collects ready player ids and finishes once their count reaches
    /// ExpectedClientCount and MinimumStageSeconds have passed. If that does not happen, it forces
    /// the finish at 75 s. Clients report ready, then finish when the host asks.
    /// </summary>
    public abstract class ServerAwaitLoadingStage : LoadingStage
    {
        /// <summary>
        /// Keyed by player id, so repeated readies from the same peer count once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _ready = new System.Collections.Generic.HashSet<string>();
        protected bool ReportedReady;
        private float _stageStartedAt;
        private bool _timeoutForced;
        /// <summary>
        /// Set on a client when the host's finish arrived before this stage's own minimum time.
        /// Tick completes the finish later.
        /// </summary>
        private bool _serverFinishDeferred;
        /// <summary>
        /// Chooses which message the periodic resend repeats: a ready or a sync-done ack.
        /// </summary>
        private bool _readyUsesSyncDoneAck;
        private float _nextReadyResendAt;

        /// <summary>How long the host waits for every peer's ready before
        /// forcing the stage forward.</summary>
        private const float ServerReadyTimeoutSeconds = 75f;

        private const float ReadyResendIntervalSeconds = 2f;

        /// <summary>Client body. The base class detects host/client and
        /// dispatches to either <see cref="OnServerExecute"/> or this, so
        /// stages don't need to branch on IsHost themselves.</summary>
        protected abstract void OnClientExecute();

        /// <summary>Minimum real-time the stage must run before turning
        /// "all ready" into "finished". Small even for trivial stages so the
        /// client overlay has time to paint at least one frame — a stage that
        /// finishes in 0.04 s wipes itself out before the player ever reads its
        /// label.</summary>
        public virtual float MinimumStageSeconds => 0.5f;

        /// <summary>True for the client when its in-stage work is complete and it has
        /// reported done to the host (i.e. it is waiting on the host).</summary>
        public bool HasLocalClientAcked => ReportedReady;

        /// <summary>Unscaled time this stage became current.</summary>
        public float StageStartedAt => _stageStartedAt;

        /// <summary>
        /// Everything is cleared per stage, so an earlier stage's ready ids, timeout or deferred
        /// finish never carry over.
        /// </summary>
        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _ready.Clear();
            ReportedReady = false;
            _timeoutForced = false;
            _serverFinishDeferred = false;
            _readyUsesSyncDoneAck = false;
            _nextReadyResendAt = 0f;
            _stageStartedAt = UnityEngine.Time.unscaledTime;
        }

        public override void ExecuteLoadingStage()
        {
            if (IsHost())
            {
                OnServerExecute();
            }
            else
            {
                OnClientExecute();
            }
        }

        public override void Tick(float dt)
        {
            if (IsHost())
            {
                OnServerTick(dt);
                // Uses >=, so more ids than expected still finish the stage.
                bool everyoneReady = _ready.Count >= ExpectedClientCount();
                bool minimumStageElapsed = UnityEngine.Time.unscaledTime - _stageStartedAt >= MinimumStageSeconds;
                if (everyoneReady && minimumStageElapsed)
                {
                    OnServerAllReady();
                    FinishLoadingStage();
                }
                else if (!_timeoutForced && UnityEngine.Time.unscaledTime - _stageStartedAt >= ServerReadyTimeoutSeconds)
                {
                    // Safety net: don't hang on a missing player. Force the stage
                    // complete so the loading overlay can finish.
                    _timeoutForced = true;
                    // Fires at most once per stage because _timeoutForced is set first.
                    DiagnosticLog.Warning($"ServerAwaitLoadingStage[{StageIndex}]: timed out waiting for players; forcing advance.");
                    int needed = ExpectedClientCount();
                    while (_ready.Count < needed) _ready.Add("__timeout_" + _ready.Count);
                    OnServerAllReady();
                    FinishLoadingStage();
                }
            }
            else
            {
                OnClientTick(dt);
                // Re-send the ready if we haven't been let go yet — the original
                // can be lost, and the host would otherwise wait until the timeout.
                // The host keeps readiness in a set, so duplicates are harmless.
                if (ReportedReady && !_serverFinishDeferred
                    && UnityEngine.Time.unscaledTime >= _nextReadyResendAt)
                {
                    // Resends every 2 s. The first resend comes 2 s after SendReady or
                    // SendSyncDoneAck.
                    _nextReadyResendAt = UnityEngine.Time.unscaledTime + ReadyResendIntervalSeconds;
                    LoadingNetwork.ResendClientReady(StageIndex, _readyUsesSyncDoneAck);
                }
                // Honour a finish the host asked for once our own minimum stage
                // time has elapsed.
                if (_serverFinishDeferred && UnityEngine.Time.unscaledTime - _stageStartedAt >= MinimumStageSeconds)
                {
                    _serverFinishDeferred = false;
                    FinishLoadingStage();
                }
            }
        }

        /// <summary>Called when the host reports that it has finished this
        /// stage. Remote clients honour the host's call after their own
        /// minimum time has elapsed.</summary>
        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        public void RequestServerFinish()
        {
            float elapsed = UnityEngine.Time.unscaledTime - _stageStartedAt;
            // Never let the host close a client barrier before this client has
            // reached the ready send gate. Ignore the too-early request; the
            // client's subsequent ready resend remains authoritative.
            if (!ReportedReady)
            {
                DiagnosticLog.Warning($"ServerAwaitLoadingStage[{StageIndex}]: ignored host phase advance before local ready.");
                return;
            }

            // Example: with a 1.5 s minimum, a request at 0.9 s waits until Tick sees 1.5 s have
            // passed.
            if (elapsed >= MinimumStageSeconds) FinishFromServer();
            else _serverFinishDeferred = true;
        }

        [Il2CppInterop.Runtime.Attributes.HideFromIl2CppAttribute]
        internal void NotifyClientReady(string playerId)
        {
            // Only the host tracks peers; null or empty ids are not counted.
            if (!IsHost()) return;
            if (string.IsNullOrEmpty(playerId)) return;
            _ready.Add(playerId);
        }


        // ---- host overrides --------------------------------------------------------

        protected virtual void OnServerExecute() { }
        protected virtual void OnServerTick(float dt) { }
        protected virtual void OnServerAllReady() { }

        // ---- client overrides ------------------------------------------------------

        protected virtual void OnClientTick(float dt) { }

        /// <summary>Tells the host that this peer has finished its local part of the stage.</summary>
        protected void SendReady()
        {
            // One report per stage. Whichever of SendReady or SendSyncDoneAck runs first wins, and
            // later calls return here.
            if (ReportedReady) return;
            ReportedReady = true;
            _readyUsesSyncDoneAck = false;
            _nextReadyResendAt = UnityEngine.Time.unscaledTime + ReadyResendIntervalSeconds;
            LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = true;
            // The host counts itself by its local player id, just as peers are counted by theirs.
            if (IsHost()) _ready.Add(MiSideMultiplayerPlugin.GetLocalPlayerId());
            LoadingNetwork.SendClientReady(StageIndex);
        }

        protected void SendSyncDoneAck()
        {
            if (ReportedReady) return;
            ReportedReady = true;
            _readyUsesSyncDoneAck = true;
            _nextReadyResendAt = UnityEngine.Time.unscaledTime + ReadyResendIntervalSeconds;
            LoadingStageManagerLocalFlags.LocalFinishedCurrentPhase = true;
            // On the host the ack is only counted locally. Clients send a sync-done ack instead of
            // a ready.
            if (IsHost()) _ready.Add(MiSideMultiplayerPlugin.GetLocalPlayerId());
            else LoadingNetwork.SendSyncDoneAck(StageIndex);
        }

        // ---- helpers ---------------------------------------------------------------

        public int ReadyCount => _ready.Count;

        /// <summary>
        /// Reads the count from LoadingNetwork, not the manager's clamped value.
        /// </summary>
        protected int ExpectedClientCount()
        {
            return LoadingNetwork.ExpectedClientCount();
        }
        protected static bool IsHost()
        {
            return LoadingNetwork.IsHost();
        }
    }
}
