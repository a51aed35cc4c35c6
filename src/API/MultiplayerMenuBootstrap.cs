/*
 * Build adds the multiplayer settings page and its entry button to the main options menu, then
 * fires InitializedEvent. It returns early, without firing the event, when there is no MenuManager
 * instance or when "Location MainOptions" cannot be found. The page and the button are each
 * created only when a lookup by name finds nothing. A repeated call therefore reuses them and only
 * fires the event again.
 */
using MiSideMultiplayer.API.Events;
using MiSideMultiplayer.API.Factories;

namespace MiSideMultiplayer.API
{
    // Adds the "Location MainOptions Multiplayer" submenu to "Location MainOptions",
    // then fires the InitializedEvent.
    internal static class MultiplayerMenuBootstrap
    {
        internal const string PageName = "Location MainOptions Multiplayer";
        internal const string PageTitle = "MULTIPLAYER SETTINGS";
        internal const string ButtonLabel = "MULTIPLAYER SETTINGS";

        internal static void Build()
        {
            // With no menu manager there is nothing to attach to, so the method returns quietly,
            // before the event.
            if (MenuManager.Instance == null)
                return;

            // Grab the existing "Location MainOptions" menu
            var locationMain = MenuManager.Instance.Find("Location MainOptions");
            if (locationMain == null)
            {
                DiagnosticLog.Warning("MultiplayerMenuBootstrap: Location MainOptions not found.");
                return;
            }

            // Build our "Location MainOptions Multiplayer" page
            var multiplayerPage = MenuManager.Instance.Find(PageName);
            if (multiplayerPage == null)
            {
                multiplayerPage = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
                // The back link is wired only when the page is first built. A page found by name
                // keeps whatever back target it already had.
                SettingsMenuManager.AddBack(multiplayerPage, locationMain);
                DiagnosticLog.Info($"MultiplayerMenuBootstrap: built '{PageName}'.");
            }

            // GameMenu.Find compares option object names to ButtonLabel ignoring case, so this
            // check only sees the button if the factory gives the object that name.
            if (locationMain.Find(ButtonLabel) == null)
            {
                new MenuOptionFactory()
                .SetName(ButtonLabel)
                .SetParent(locationMain)
                .SetNextLocation(multiplayerPage)
                .PlaceOptionBefore(4)
                .Build();
                DiagnosticLog.Info($"MultiplayerMenuBootstrap: added '{ButtonLabel}' to Location MainOptions.");
            }

            // Listeners registered through SysaRel.OnInitialized run here, after both the page and
            // the button are in place.
            InitializedEvent.Invoke();
        }
    }
}
