using MiSideMultiplayer.Diagnostics;
using MiSideMultiplayer.Runtime.Sync;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Actor-setup phase. The host publishes its player roster and both sides
    /// send a snapshot of their local player; each peer reports ready once the
    /// minimum stage time has passed and a roster snapshot is available.
    /// </summary>
    internal sealed class ActorSetupStage : ServerAwaitLoadingStage
    {
        private float _startedAt;

        public override float MinimumStageSeconds => 1.5f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _startedAt = UnityEngine.Time.unscaledTime;
            // Prepared at initialize, before the execute step publishes or sends snapshots.
            MitaPlayerRosterSync.PrepareForLoading();
        }

        protected override void OnClientExecute()
        {
            DiagnosticLog.Info("ActorSetupStage: syncing player states (client).");
            MitaController.SuppressLocalAIForAll();
            LocalPlayerSampler.SendSnapshotNow();
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("ActorSetupStage: collecting and multicasting actor state.");
            // Passing true publishes now. The per-tick call passes false and publishes only when
            // due.
            MitaPlayerRosterSync.PublishHostRosterIfDue(true);
            LocalPlayerSampler.SendSnapshotNow();
        }

        protected override void OnClientTick(float dt)
        {
            // Ready needs both the minimum time and a roster snapshot. Without the snapshot this
            // peer never reports, and the host advances only at its 75 s timeout.
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds
                && MitaPlayerRosterSync.HasSnapshotForLoading)
                SendReady();
        }

        protected override void OnServerTick(float dt)
        {
            MitaPlayerRosterSync.PublishHostRosterIfDue(false);
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds
                && MitaPlayerRosterSync.HasSnapshotForLoading)
                SendReady();
        }

        public override float GetProgress() => -1f;
    }
}
