/*
 * Stage 2 ends when the supplied handshake check returns true, polled each frame through
 * AwaitLoginStage, or after the default 10 s timeout, which by default also lets login continue.
 */
using System;

namespace MiSideMultiplayer.Runtime.Login.Stages
{
    /// <summary>
    /// Waits for the session handshake to complete.
    /// </summary>
    public sealed class SessionHandshakeStage : AwaitLoginStage
    {
        private readonly Func<bool> _isHandshakeComplete;

        public SessionHandshakeStage(Func<bool> isHandshakeComplete)
            : base(2)
        {
            _isHandshakeComplete = isHandshakeComplete;
        }

        protected override void OnExecute()
        {
            DiagnosticLog.Info("LoginStage[2]: session handshake.");
            BeginAwait();
        }

        protected override bool IsCounterpartFinished()
        {
            // A null delegate counts as incomplete, so the stage can then end only by timeout.
            return _isHandshakeComplete != null && _isHandshakeComplete();
        }
    }
}
