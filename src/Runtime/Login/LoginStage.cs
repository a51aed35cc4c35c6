/*
 * Defines the lifecycle that the stage controller drives. Initialize clears Finished and runs
 * OnInitialize, and Execute runs OnExecute. Finish sets Finished and runs OnFinish, and Destroy
 * runs OnDestroy and drops the callback. A stage signals completion only through ReportFinished,
 * which invokes OnStageFinished; Finished itself is set afterwards by the controller's call to
 * Finish.
 */
using System;

namespace MiSideMultiplayer.Runtime.Login
{
    public abstract class LoginStage
    {
        public int StageIndex { get; private set; }
        public bool Finished { get; private set; }

        /// <summary>
        /// Assigned by the controller after Initialize and cleared by Destroy, so a stage that
        /// reports after teardown notifies nobody.
        /// </summary>
        public Action<LoginStage> OnStageFinished;

        protected LoginStage(int stageIndex)
        {
            StageIndex = stageIndex;
        }

        public void Initialize()
        {
            Finished = false;
            OnInitialize();
        }

        public void Execute()
        {
            OnExecute();
        }

        public void Finish()
        {
            Finished = true;
            OnFinish();
        }

        public void Destroy()
        {
            OnDestroy();
            OnStageFinished = null;
        }

        protected virtual void OnInitialize()
        {
        }

        protected abstract void OnExecute();

        protected virtual void OnFinish()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        /// <summary>
        /// 0..1 progress for this stage. Default is discrete 0/1;
        /// override for stages that can report intermediate progress.
        /// </summary>
        public virtual float GetProgress()
        {
            return Finished ? 1f : 0f;
        }

        protected void ReportFinished()
        {
            // Once Finish has run, further reports are ignored.
            if (Finished)
            {
                return;
            }

            OnStageFinished?.Invoke(this);
        }
    }
}
