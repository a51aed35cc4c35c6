/*
 * Provides a base for login stages that wait on an outside condition. A subclass calls BeginAwait
 * from OnExecute, and from then on each Poll from the stage controller checks
 * IsCounterpartFinished. The stage is reported finished when the check passes, or hands over to
 * OnCounterpartTimeout once AwaitTimeoutSeconds of real time have passed; by default the timeout
 * also reports finished. Before BeginAwait, Poll does nothing.
 */
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Login
{
    /// <summary>
    /// A login stage that completes once a counterpart signal is received,
    /// up to a timeout. Subclasses decide how to know when they are done by
    /// reading external state from IsCounterpartFinished.
    /// </summary>
    public abstract class AwaitLoginStage : LoginStage, ILoginStagePollable
    {
        /// <summary>
        /// Set only by BeginAwait and cleared just before acting, so each await produces exactly
        /// one outcome.
        /// </summary>
        private bool _awaitingCounterpart;
        private float _awaitStartTime;

        protected AwaitLoginStage(int stageIndex)
            : base(stageIndex)
        {
        }

        /// <summary>
        /// True once the counterpart this stage is waiting for has been seen.
        /// Polled by <see cref="Poll"/> while the stage is waiting.
        /// </summary>
        protected abstract bool IsCounterpartFinished();

        /// <summary>
        /// Seconds to wait for the counterpart before timing out. Subclasses
        /// may override this when they need a longer window.
        /// </summary>
        protected virtual float AwaitTimeoutSeconds => 10f;

        /// <summary>
        /// Starts the await. Call this from OnExecute once the local side of
        /// the handshake has been sent/announced.
        /// </summary>
        protected void BeginAwait()
        {
            _awaitingCounterpart = true;
            // realtimeSinceStartup is not scaled by Time.timeScale, so pausing the game does not
            // stretch the timeout.
            _awaitStartTime = Time.realtimeSinceStartup;
            DiagnosticLog.Info($"AwaitLoginStage[{StageIndex}]: awaiting counterpart.");
        }

        /// <summary>
        /// Called when the timeout expires before the counterpart is seen.
        /// The default implementation gives up and reports the stage finished,
        /// which lets the controller continue to the next stage.
        /// </summary>
        protected virtual void OnCounterpartTimeout()
        {
            DiagnosticLog.Warning(
                $"AwaitLoginStage[{StageIndex}]: counterpart timed out after {AwaitTimeoutSeconds}s.");
            ReportFinished();
        }

        public void Poll(float dt)
        {
            if (!_awaitingCounterpart)
            {
                return;
            }

            if (Finished)
            {
                return;
            }

            if (IsCounterpartFinished())
            {
                _awaitingCounterpart = false;
                ReportFinished();
                return;
            }

            // Example: an await begun at 3.0 with the default 10 s times out at the first Poll at
            // or after 13.0 that still finds no counterpart.
            if (Time.realtimeSinceStartup - _awaitStartTime >= AwaitTimeoutSeconds)
            {
                _awaitingCounterpart = false;
                // Polling has already stopped at this point, so an override that does not call
                // ReportFinished leaves the stage current.
                OnCounterpartTimeout();
            }
        }
    }
}
