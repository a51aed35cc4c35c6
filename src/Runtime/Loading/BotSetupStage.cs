using MiSideMultiplayer.Diagnostics;
using MiSideMultiplayer.Runtime.Sync;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Bot-state phase. Clients download the host's Mita state snapshot,
    /// re-requesting it until it has fully arrived, and report ready once it is
    /// complete and the minimum stage time has passed. The host only waits.
    /// </summary>
    internal sealed class BotSetupStage : ServerAwaitLoadingStage
    {
        private float _startedAt;
        private float _nextSnapshotRequestAt;

        public override float MinimumStageSeconds => 1.5f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _startedAt = UnityEngine.Time.unscaledTime;
        }

        protected override void OnClientExecute()
        {
            // Reset for the active scene before the first request is sent.
            MitaSnapshotSync.Reset(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            _nextSnapshotRequestAt = UnityEngine.Time.unscaledTime;
            DiagnosticLog.Info("BotSetupStage: downloading host Mita state (client).");
            MitaController.SuppressLocalAIForAll();
            MitaSnapshotSync.RequestSnapshot();
            // The next re-request is due one second after this one.
            _nextSnapshotRequestAt = UnityEngine.Time.unscaledTime + 1f;
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("BotSetupStage: hosting authoritative Mita state (host).");
        }

        protected override void OnClientTick(float dt)
        {
            float elapsed = UnityEngine.Time.unscaledTime - _startedAt;
            // Keep re-requesting the snapshot until it has fully arrived.
            if (!MitaSnapshotSync.HasCompletedSnapshot
                && UnityEngine.Time.unscaledTime >= _nextSnapshotRequestAt)
            {
                // Re-requested every 1 s until the snapshot completes, with no attempt limit. The
                // host's 75 s timeout still ends the stage.
                MitaSnapshotSync.RequestSnapshot();
                _nextSnapshotRequestAt = UnityEngine.Time.unscaledTime + 1f;
            }

            if (elapsed >= MinimumStageSeconds && MitaSnapshotSync.HasCompletedSnapshot) SendReady();
        }

        protected override void OnServerTick(float dt)
        {
            // The host has no snapshot to wait for, so it reports ready on time alone.
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        public override float GetProgress()
        {
            return MitaSnapshotSync.Progress;
        }
    }
}
