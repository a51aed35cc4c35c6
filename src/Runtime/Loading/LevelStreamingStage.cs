/*
 * Second pipeline stage, which follows the local startup stage. Host and clients only log their
 * arrival in the shared black loading screen and report ready after two seconds of unscaled time,
 * so every peer stays there at least that long.
 */
using MiSideMultiplayer.Diagnostics;

namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// Shared black-screen barrier: every peer waits a fixed minimum time
    /// and then reports ready.
    /// </summary>
    internal sealed class LevelStreamingStage : ServerAwaitLoadingStage
    {
        private float _startedAt;

        public override float MinimumStageSeconds => 2.0f;

        public override void InitializeLoadingStage()
        {
            base.InitializeLoadingStage();
            // Set right after base initialization in the same call, so it matches the start time
            // that the base class uses for its own minimum-time check.
            _startedAt = UnityEngine.Time.unscaledTime;
        }

        protected override void OnClientExecute()
        {
            DiagnosticLog.Info("LevelStreamingStage: client entered the shared black loading stage.");
        }

        protected override void OnServerExecute()
        {
            DiagnosticLog.Info("LevelStreamingStage: host entered the shared black loading stage.");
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

        public override float GetProgress() => -1f;
    }
}
