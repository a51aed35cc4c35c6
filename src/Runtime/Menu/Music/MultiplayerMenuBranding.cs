namespace MiSideMultiplayer.Runtime.Menu.Music
{
    /// <summary>
    /// Tells the plug-in's menu pages from the game's, and runs what a multiplayer page needs
    /// when it opens.
    /// </summary>
    internal static class MultiplayerMenuBranding
    {
        private const string MultiplayerPrefix = "Location Multiplayer";

        /// <summary>The multiplayer pages: "Location Multiplayer…" and the multiplayer credits.</summary>
        public static bool IsMultiplayerMenuName(string name)
        {
            return name != null
                && (name.StartsWith(MultiplayerPrefix, System.StringComparison.Ordinal)
                    || name == MultiplayerAuthorMenu.PageName);
        }

        /// <summary>Called for every page that opens.</summary>
        public static void OnLocationActivated(MenuLocation location)
        {
            // The login page fades its ENTER prompt and BACK in each time it opens.
            if (location.gameObject.name == MultiplayerMenu.PageName)
                MultiplayerMenu.OnMenuOpened();
        }
    }
}
