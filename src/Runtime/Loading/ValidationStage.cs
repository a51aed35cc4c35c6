/*
 * Sixth pipeline stage, a one-second barrier where the two sides report differently. A client
 * sends a sync-done acknowledgement rather than a plain ready, and the host adds its own ready
 * through SendReady.
 */
using MiSideMultiplayer.Diagnostics;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Validation phase. After a minimum time clients send a sync-done
    /// acknowledgement and the host reports ready.
    /// </summary>
    internal sealed class ValidationStage : ServerAwaitLoadingStage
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
            DiagnosticLog.Info("ValidationStage: validating synchronized world (client).");
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("ValidationStage: validating synchronized world (host).");
        }

        protected override void OnClientTick(float dt)
        {
            // Once this acknowledgement is sent, the base class resends it as a sync-done
            // acknowledgement every two seconds while the stage is still waiting on the host.
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendSyncDoneAck();
        }

        protected override void OnServerTick(float dt)
        {
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        public override float GetProgress() => -1f;
    }
}
