/*
 * Base of a pipeline step. The pipeline subscribes to OnLoadingStageFinished, calls
 * InitializeLoadingStage and then ExecuteLoadingStage, ticks the stage each frame, and calls
 * DestroyLoadingStage once it finishes. Subclasses end themselves through FinishLoadingStage.
 */
using System;

namespace MiSideMultiplayer.Runtime.Loading;

public abstract class LoadingStage
{
    public event Action? OnLoadingStageFinished;

    public int StageIndex { get; internal set; }

    public LoadingPipeline? Pipeline { get; internal set; }

    public bool IsFinished { get; private set; }

    public abstract void ExecuteLoadingStage();

    public abstract void Tick(float dt);

    public abstract float GetProgress();

    public virtual void InitializeLoadingStage()
    {
        IsFinished = false;
    }

    public virtual void FinishFromServer()
    {
        FinishLoadingStage();
    }

    public virtual void DestroyLoadingStage()
    {
    }

    protected void FinishLoadingStage()
    {
        // Repeated calls are ignored, so the finished event fires at most once per initialization.
        if (IsFinished)
        {
            return;
        }
        IsFinished = true;
        try
        {
            OnLoadingStageFinished?.Invoke();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("LoadingStage: OnLoadingStageFinished threw: " + ex.Message);
        }
    }
}
