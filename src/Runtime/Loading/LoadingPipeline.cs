/*
 * Runs a list of loading stages strictly one after another. Add numbers each stage by its position
 * and links it back to the pipeline, and Start initializes and executes stage 0. Each stage's
 * finished event drives AdvanceToNext, which unsubscribes and destroys the current stage before
 * starting the next and raises OnComplete after the last. Tick forwards frame time to the current
 * stage only, while NotifyClientReady, NotifyStageFinished and AdvanceToHostStage let network
 * messages act on the current stage and ignore a stage index that does not match.
 */
using System;
using System.Collections.Generic;

namespace MiSideMultiplayer.Runtime.Loading;

public sealed class LoadingPipeline
{
    public event Action? OnComplete;

    public bool IsRunning { get; private set; }
    public bool IsComplete { get; private set; }

    public int CurrentIndex => _currentIndex;

    private readonly List<LoadingStage> _stages = new();
    /// <summary>
    /// -1 until Start; equals the stage count once every stage has finished.
    /// </summary>
    private int _currentIndex = -1;

    public void Add(LoadingStage stage)
    {
        if (stage == null)
        {
            return;
        }
        // StageIndex is the list position at the time of adding, so it matches the index that
        // network messages carry.
        stage.StageIndex = _stages.Count;
        stage.Pipeline = this;
        _stages.Add(stage);
    }

    public LoadingStage? GetStageAt(int index)
    {
        if (index < 0 || index >= _stages.Count)
        {
            return null;
        }
        return _stages[index];
    }

    public void Start()
    {
        if (IsRunning)
        {
            return;
        }
        // With no stages the pipeline completes at once, and IsRunning stays false.
        if (_stages.Count == 0)
        {
            IsComplete = true;
            RaiseComplete();
            return;
        }
        IsRunning = true;
        IsComplete = false;
        _currentIndex = 0;
        InitializeAndExecute(_stages[0]);
    }

    public void Tick(float dt)
    {
        if (!IsRunning || IsComplete)
        {
            return;
        }
        if (_currentIndex < 0 || _currentIndex >= _stages.Count)
        {
            return;
        }
        LoadingStage? stage = _stages[_currentIndex];
        if (stage == null)
        {
            AdvanceToNext();
            return;
        }
        // A stage that throws here is logged and stays current, so it is ticked again next frame
        // rather than skipped.
        try
        {
            stage.Tick(dt);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("LoadingPipeline: stage " + _currentIndex + " Tick threw: " + ex.Message);
        }
    }

    public void NotifyClientReady(int stageIndex, string playerId)
    {
        // Readiness for a past or future stage is dropped; it is counted only when an await stage
        // is at the current index.
        if (stageIndex != _currentIndex)
        {
            return;
        }
        if (_stages[_currentIndex] is ServerAwaitLoadingStage awaitStage)
        {
            awaitStage.NotifyClientReady(playerId);
        }
    }

    public void NotifyStageFinished(int stageIndex)
    {
        if (!IsRunning || IsComplete)
        {
            return;
        }
        if (stageIndex != _currentIndex)
        {
            return;
        }
        LoadingStage? stage = _stages[_currentIndex];
        if (stage == null)
        {
            AdvanceToNext();
            return;
        }
        // Await stages get a finish request, which they may hold back; other stages finish through
        // FinishFromServer.
        if (stage is ServerAwaitLoadingStage awaitStage)
        {
            awaitStage.RequestServerFinish();
        }
        else
        {
            stage.FinishFromServer();
        }
    }

    /// <summary>
    /// Lets a client catch up to the host's stage. It stops at the first stage it cannot finish
    /// locally: an await stage the local client has not acked or that waits out its minimum time,
    /// or an ordinary stage that is not finished.
    /// </summary>
    public void AdvanceToHostStage(int hostStageIndex)
    {
        while (IsRunning && !IsComplete && _currentIndex < hostStageIndex)
        {
            LoadingStage? stage = GetStageAt(_currentIndex);
            if (stage == null)
            {
                AdvanceToNext();
                continue;
            }
            if (stage is ServerAwaitLoadingStage serverStage)
            {
                if (!serverStage.HasLocalClientAcked)
                {
                    return;
                }
                // RequestServerFinish can finish the stage synchronously, which advances
                // _currentIndex through OnStageFinished. An unchanged index means the stage is
                // still waiting, so catching up stops. Example: host at 3, client at 1 on an acked
                // await stage that finishes, so the index becomes 2 and the loop continues.
                int awaitIndex = _currentIndex;
                serverStage.RequestServerFinish();
                if (_currentIndex == awaitIndex)
                {
                    return;
                }
                continue;
            }
            if (!stage.IsFinished)
            {
                return;
            }
            AdvanceToNext();
        }
    }

    private void InitializeAndExecute(LoadingStage stage)
    {
        try
        {
            // The handler is subscribed before Execute so that a stage finishing inside
            // ExecuteLoadingStage advances the pipeline at once; a chain of such stages runs
            // through nested calls.
            stage.OnLoadingStageFinished += OnStageFinished;
            stage.InitializeLoadingStage();
            stage.ExecuteLoadingStage();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("LoadingPipeline: stage " + _currentIndex + " init/execute threw: " + ex.Message);
            // A stage whose init or execute throws is skipped, and AdvanceToNext still
            // unsubscribes and destroys it.
            AdvanceToNext();
        }
    }

    private void OnStageFinished()
    {
        AdvanceToNext();
    }

    private void AdvanceToNext()
    {
        if (!IsRunning || IsComplete)
        {
            return;
        }

        if (_currentIndex >= 0 && _currentIndex < _stages.Count)
        {
            LoadingStage? stage = _stages[_currentIndex];
            if (stage != null)
            {
                // Cleanup failures are swallowed so a faulty stage cannot stop the pipeline from
                // advancing.
                try
                {
                    stage.OnLoadingStageFinished -= OnStageFinished;
                }
                catch
                {
                }
                try
                {
                    stage.DestroyLoadingStage();
                }
                catch
                {
                }
            }
        }

        _currentIndex++;
        if (_currentIndex >= _stages.Count)
        {
            IsRunning = false;
            IsComplete = true;
            RaiseComplete();
            return;
        }

        InitializeAndExecute(_stages[_currentIndex]);
    }

    private void RaiseComplete()
    {
        // Listener exceptions are logged instead of propagating into the stage that triggered
        // completion.
        try
        {
            OnComplete?.Invoke();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("LoadingPipeline.OnComplete threw: " + ex.Message);
        }
    }
}
