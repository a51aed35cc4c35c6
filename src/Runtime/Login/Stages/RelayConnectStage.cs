/*
 * Stage 1 ends when the supplied connection check returns true, polled each frame through
 * AwaitLoginStage, or after the default 10 s timeout, which by default also lets login continue.
 */
using System;

namespace MiSideMultiplayer.Runtime.Login.Stages
{
    /// <summary>
    /// Waits for the relay connection to be established.
    /// </summary>
    public sealed class RelayConnectStage : AwaitLoginStage
    {
        private readonly Func<bool> _isConnected;

        public RelayConnectStage(Func<bool> isConnected)
            : base(1)
        {
            _isConnected = isConnected;
        }

        protected override void OnExecute()
        {
            DiagnosticLog.Info("LoginStage[1]: waiting for relay connection.");
            BeginAwait();
        }

        protected override bool IsCounterpartFinished()
        {
            // A null delegate counts as not connected, so the stage can then end only by timeout.
            return _isConnected != null && _isConnected();
        }
    }
}
