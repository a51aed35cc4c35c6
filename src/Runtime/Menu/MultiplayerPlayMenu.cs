/*
 * Builds the multiplayer "PLAY" hub page once and returns the existing page on later calls by
 * looking it up by name. The lobby page is built first so that the host setup, public lobby,
 * private lobby and direct connect pages can each receive it as their forward target. Each
 * sub-page build sits in its own try block, so one failure only logs a warning. Each option links
 * to its sub-page, or back to this page when that sub-page is missing. A BACK option to the home
 * menu is added only when one is given.
 */
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu;

internal static class MultiplayerPlayMenu
{
    public const string PageName  = "Location Multiplayer Play";
    public const string PageTitle = "PLAY";

    private const float BackY = -650f;

    public static GameMenu? Build(GameMenu? homeMenu)
    {
        // Without a menu manager no page can be made, so callers get null and must cope with a
        // missing page.
        if (MenuManager.Instance == null) return null;

        var existing = MenuManager.Instance.Find(PageName);
        // Returning the page found by name keeps repeated calls from adding duplicate pages and
        // options.
        if (existing != null) return existing;

        var menu = new MenuFactory()
            .SetObjectName(PageName)
            .SetTitle(PageTitle)
            .Build();
        if (menu == null) return null;

        GameMenu? lobbyPage = null;
        try { lobbyPage = MultiplayerLobbyMenu.Build(menu); }
        catch (System.Exception ex) { DiagnosticLog.Warning("PlayMenu: lobby build failed: " + ex.Message); }

        GameMenu? hostSetup = null;
        GameMenu? publicLobby = null;
        GameMenu? privateLobby = null;
        GameMenu? direct = null;
        try { hostSetup = MultiplayerHostSetupMenu.Build(menu, lobbyPage); }
        catch (System.Exception ex) { DiagnosticLog.Warning("PlayMenu: host setup failed: " + ex.Message); }
        try { publicLobby = MultiplayerPublicLobbyMenu.Build(menu, lobbyPage); }
        catch (System.Exception ex) { DiagnosticLog.Warning("PlayMenu: public lobby failed: " + ex.Message); }
        try { privateLobby = MultiplayerPrivateLobbyMenu.Build(menu, lobbyPage); }
        catch (System.Exception ex) { DiagnosticLog.Warning("PlayMenu: private lobby failed: " + ex.Message); }
        try { direct = MultiplayerDirectConnectMenu.Build(menu, lobbyPage); }
        catch (System.Exception ex) { DiagnosticLog.Warning("PlayMenu: direct connect failed: " + ex.Message); }

        // A null sub-page falls back to this menu, so the option still exists but leaves the
        // player on the same page.
        BuildOption(menu, "HOST GAME",      hostSetup ?? menu);
        BuildOption(menu, "PUBLIC LOBBY",   publicLobby ?? menu);
        BuildOption(menu, "PRIVATE LOBBY",  privateLobby ?? menu);
        BuildOption(menu, "DIRECT CONNECT", direct ?? menu);

        if (homeMenu != null)
        {
            var back = new MenuOptionFactory()
                .SetName("BACK")
                .SetParent(menu)
                .SetNextLocation(homeMenu)
                .Build();
            if (back != null && back.OptionObject != null)
            {
                var rt = back.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    // anchoredPosition is a Vector2 struct, so it is copied, changed and written
                    // back; only y moves to BackY and x keeps the factory's value.
                    var p = rt.anchoredPosition; p.y = BackY; rt.anchoredPosition = p;
                }
            }
        }

        DiagnosticLog.Info("MultiplayerPlayMenu: built '" + PageName + "'.");
        return menu;
    }

    private static void BuildOption(GameMenu parent, string label, GameMenu dest)
    {
        // A failing option is logged and skipped, so the remaining options are still built.
        try
        {
            new MenuOptionFactory()
                .SetName(label)
                .SetParent(parent)
                .SetNextLocation(dest)
                .Build();
        }
        catch (System.Exception ex)
        {
            DiagnosticLog.Warning("MultiplayerPlayMenu: option '" + label + "' failed: " + ex.Message);
        }
    }
}
