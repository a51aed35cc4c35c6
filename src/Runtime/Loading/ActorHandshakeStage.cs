/*
 * Fourth pipeline stage: on entry the host broadcasts its door snapshot while a client only logs,
 * and each peer reports ready once two seconds of unscaled time have passed since the stage began.
 * The host then leaves the stage when its ready set reaches the expected count, or after the base
 * class's timeout.
 */
using MiSideMultiplayer.Diagnostics;
using MiSideMultiplayer.Runtime.Story;
using MiSideMultiplayer.Runtime.Sync;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// World handshake phase. The host broadcasts its door snapshot; every
    /// peer then waits a fixed minimum time and reports ready.
    /// </summary>
    internal sealed class ActorHandshakeStage : ServerAwaitLoadingStage
    {
        private float _startedAt;

        public override float MinimumStageSeconds => 2.0f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            _startedAt = UnityEngine.Time.unscaledTime;
        }

        protected override void OnClientExecute()
        {
            DiagnosticLog.Info("ActorHandshakeStage: syncing world (client).");
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("ActorHandshakeStage: broadcasting door snapshot; hierarchy snapshot is deferred until the destination World exists.");
            WorldDoorSync.BroadcastSnapshot();
        }

        protected override void OnClientTick(float dt)
        {
            // This check runs every frame, but SendReady ignores repeats. For example, a stage
            // started at 10.0 sends its ready once, at 12.0, and any later copies come from the
            // base class's resend timer.
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        protected override void OnServerTick(float dt)
        {
            if (UnityEngine.Time.unscaledTime - _startedAt >= MinimumStageSeconds)
                SendReady();
        }

        public override float GetProgress() => -1f;
    }
}
