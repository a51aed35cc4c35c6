namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>The buttons that MultiplayerErrorWindowMenu.Show puts on the window.</summary>
    public enum ErrorWindowButtons
    {
        OK,
        YesNo,
        YesNoCancel
    }

    /// <summary>The button the player chose, handed to Show's callback.</summary>
    public enum ErrorWindowResult
    {
        OK,
        Yes,
        No,
        Cancel
    }
}
