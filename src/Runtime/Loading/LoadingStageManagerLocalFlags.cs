namespace MiSideMultiplayer.Runtime.Loading
{
    /// <summary>
    /// This player's own progress in the current loading phase: set by the stages when they finish
    /// locally, cleared by LoadingStageManager on each new phase, read by the overlay.
    /// </summary>
    internal static class LoadingStageManagerLocalFlags
    {
        public static bool LocalFinishedCurrentPhase { get; set; }
    }
}
