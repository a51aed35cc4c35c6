namespace MiSideMultiplayer
{
    /// <summary>
    /// Why a relay link failed, as shown by MultiplayerConnectionErrorHandler.HandleRelayFailure.
    /// </summary>
    internal enum RelayFailureKind
    {
        ConnectionError,
        TimedOut,
        ConnectionReset
    }
}
