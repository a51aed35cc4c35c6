/*
 * Runs login stages strictly in the order they were added. Start enters the first stage, and Tick
 * forwards each frame's Poll to the current stage when it implements ILoginStagePollable. A
 * stage's ReportFinished calls back into Advance, which finishes and destroys that stage and then
 * initializes and executes the next. Any exception from a stage marks the controller failed and
 * stops further ticking, while running past the last stage marks it complete.
 */
using System.Collections.Generic;

namespace MiSideMultiplayer.Runtime.Login
{
    /// <summary>
    /// A login stage the controller drives with its own frame tick.
    /// </summary>
    public interface ILoginStagePollable
    {
        void Poll(float dt);
    }

    /// <summary>
    /// Drives an ordered list of LoginStage instances. Each stage reports
    /// completion via OnStageFinished; the controller advances by tearing
    /// the finished stage down and initializing the next one.
    /// </summary>
    public sealed class LoginStageController
    {
        /// <summary>
        /// Order is fixed by Add calls, and null stages are never stored.
        /// </summary>
        private readonly List<LoginStage> _stages = new List<LoginStage>();
        /// <summary>
        /// -1 means no stage has been entered yet, so CurrentStage is null until Start has
        /// advanced.
        /// </summary>
        private int _currentIndex = -1;
        private bool _started;
        private bool _completed;
        private bool _failed;

        public event System.Action<LoginStage> OnStageStarted;
        public event System.Action OnAllStagesCompleted;
        public event System.Action<LoginStage, System.Exception> OnStageFailed;

        /// <summary>
        /// The stage currently being executed, or null if no stage is
        /// active (not started, or already complete/failed).
        /// </summary>
        public LoginStage CurrentStage =>
            _currentIndex >= 0 && _currentIndex < _stages.Count ? _stages[_currentIndex] : null;

        /// <summary>
        /// 0..1 overall progress across all stages. Empty controllers are 1.
        /// </summary>
        public float OverallProgress
        {
            get
            {
                if (_stages.Count == 0)
                {
                    return 1f;
                }

                float sum = 0f;
                for (int i = 0; i < _stages.Count; i++)
                {
                    sum += _stages[i].GetProgress();
                }

                // Example: three stages with only the first finished gives (1 + 0 + 0) / 3, about
                // 0.33, unless a stage overrides GetProgress.
                return sum / _stages.Count;
            }
        }

        public bool IsComplete => _completed;
        public bool IsFailed => _failed;

        public void Add(LoginStage stage)
        {
            if (stage == null)
            {
                return;
            }

            _stages.Add(stage);
        }

        /// <summary>
        /// Begins executing the first stage. Has no effect if already
        /// started. Empty controllers complete immediately.
        /// </summary>
        public void Start()
        {
            // _started is never reset, so a controller runs once; after it completes or fails,
            // calling Start again does nothing.
            if (_started)
            {
                return;
            }

            _started = true;
            _currentIndex = -1;
            _completed = false;
            _failed = false;

            Advance();
        }

        public void Tick(float dt)
        {
            if (!_started || _completed || _failed)
            {
                return;
            }

            var current = CurrentStage;
            if (current == null)
            {
                Complete();
                return;
            }

            // Exceptions thrown from Poll are how a stage fails on purpose. VersionCheckStage uses
            // this, and here they become OnStageFailed.
            if (current is ILoginStagePollable pollable)
            {
                try
                {
                    pollable.Poll(dt);
                }
                catch (System.Exception ex)
                {
                    Fail(current, ex);
                }
            }
        }

        /// <summary>
        /// Can be entered from inside a stage's Execute or Poll through HandleStageFinished. A
        /// stage that reports synchronously therefore starts the next stage before its own call
        /// returns.
        /// </summary>
        private void Advance()
        {
            if (_currentIndex >= 0 && _currentIndex < _stages.Count)
            {
                var finished = _stages[_currentIndex];
                try
                {
                    // Finish runs before Destroy, so OnFinish still has the callback and its
                    // state. A throw from either stops the chain and leaves the index on the
                    // finished stage.
                    finished.Finish();
                }
                catch (System.Exception ex)
                {
                    Fail(finished, ex);
                    return;
                }

                try
                {
                    finished.Destroy();
                }
                catch (System.Exception ex)
                {
                    Fail(finished, ex);
                    return;
                }
            }

            _currentIndex++;

            if (_currentIndex >= _stages.Count)
            {
                Complete();
                return;
            }

            var next = _stages[_currentIndex];
            try
            {
                next.Initialize();
                // The callback is wired before Execute, so a stage that finishes during Execute is
                // still heard.
                next.OnStageFinished = HandleStageFinished;
                OnStageStarted?.Invoke(next);
                next.Execute();
            }
            catch (System.Exception ex)
            {
                Fail(next, ex);
            }
        }

        private void HandleStageFinished(LoginStage stage)
        {
            // Ignores reports from any stage other than the current one, so each stage can advance
            // the chain only once.
            if (stage != CurrentStage)
            {
                return;
            }

            Advance();
        }

        private void Complete()
        {
            _completed = true;
            OnAllStagesCompleted?.Invoke();
        }

        private void Fail(LoginStage stage, System.Exception ex)
        {
            _failed = true;
            OnStageFailed?.Invoke(stage, ex);
        }
    }
}
