/*
 * Last stage that Begin adds to the pipeline. It is a one-second barrier with no work beyond
 * logging: host and clients each report ready once a second of unscaled time has passed since the
 * stage began.
 */
using MiSideMultiplayer.Diagnostics;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Final stage: a short barrier in which every peer waits a minimum
    /// time and then reports ready before the overlay is closed.
    /// </summary>
    internal sealed class FinishingUpStage : ServerAwaitLoadingStage
    {
        private float _startedAt;

        public override float MinimumStageSeconds => 1.0f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _startedAt = UnityEngine.Time.unscaledTime;
        }

        protected override void OnClientExecute()
        {
            DiagnosticLog.Info("FinishingUpStage: applying final player state (client).");
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("FinishingUpStage: applying final player state (host).");
        }

        protected override void OnClientTick(float dt)
        {
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        protected override void OnServerTick(float dt)
        {
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        /// <summary>
        /// Returns -1 rather than a 0..1 fraction, and the host's progress broadcast forwards this
        /// value unchanged while the stage is current.
        /// </summary>
        public override float GetProgress() => -1f;
    }
}
