using System;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu;

/// <summary>
/// The "Location Multiplayer Home" submenu. PLAY / SETTINGS / DISCORD /
/// CREDITS / BACK.
///
/// It is a real GameMenu built with MenuFactory + MenuOptionFactory.
/// </summary>
internal static class MultiplayerHomeMenu
{
    public const string PageName = "Location Multiplayer Home";
    public const string PageTitle = "MULTIPLAYER";

    // The four main-menu rows, in display order.
    public const string PlayLabel     = "PLAY";
    public const string SettingsLabel = "SETTINGS";
    public const string DiscordLabel  = "DISCORD";
    public const string CreditsLabel  = "CREDITS";

    /// <summary>BACK row's y position.</summary>
    private const float BackY = -650f;

    /// <summary>Opens the community Discord invite in the player's browser.</summary>
    private const string DiscordInvite = "https://discord.gg/example-invite";

    /// <summary>
    /// Builds the page under the mod's own submenu.
    ///
    /// SETTINGS, PLAY and CREDITS are built first as their own pages so the rows below
    /// can route straight into them.
    /// </summary>
    public static GameMenu Build(GameMenu backTarget)
    {
        // Without a MenuManager no page can be built or looked up, so the caller gets null.
        if (MenuManager.Instance == null) { DiagnosticLog.Warning("MultiplayerHomeMenu: MenuManager not initialized."); return null; }

        // Repeated calls return the page already registered under PageName, so the rows below are
        // never added twice.
        GameMenu existing = MenuManager.Instance.Find(PageName);
        if (existing != null) return existing;

        var page = new MenuFactory()
            .SetObjectName(PageName)
            .SetTitle(PageTitle)
            .Build();
        if (page == null) { DiagnosticLog.Warning("MultiplayerHomeMenu: MenuFactory.Build returned null."); return null; }

        // Each child page is built in its own try so one failure does not stop the others; a
        // failed page stays null and its row falls back to this page.
        GameMenu settingsPage = null;
        try { settingsPage = MultiplayerSettingsMenu.Build(page); }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: MultiplayerSettingsMenu.Build failed:\n" + ex); }

        GameMenu playPage = null;
        try { playPage = MultiplayerPlayMenu.Build(page); }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: MultiplayerPlayMenu.Build failed:\n" + ex); }

        GameMenu creditsPage = null;
        try { creditsPage = MultiplayerAuthorMenu.Build(page); }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: MultiplayerAuthorMenu.Build failed:\n" + ex); }

        // A page that failed to build falls back to this page.
        // Discord opens the community invite instead of a menu page.
        BuildOption(page, PlayLabel, playPage ?? page);
        BuildOption(page, SettingsLabel, settingsPage ?? page);
        // DISCORD routes to this same page, so the click stays here while the handler opens the
        // browser.
        BuildOptionWithAction(page, DiscordLabel, page, () => OnDiscordClicked());
        BuildOption(page, CreditsLabel, creditsPage ?? page);

        // With no back target the page has no BACK row at all.
        if (backTarget != null)
        {
            try
            {
                var opt = new MenuOptionFactory()
                    .SetName("BACK")
                    .SetParent(page)
                    .SetNextLocation(backTarget)
                    .SetOnClick(() => MultiplayerMenu.SetNotLoggedIn())
                    .Build();
                // Move BACK down to its own lower row position.
                if (opt != null && opt.OptionObject != null)
                {
                    var rt = opt.OptionObject.GetComponent<RectTransform>();
                    // anchoredPosition is a Vector2 struct, so the changed copy must be written
                    // back for the move to take effect.
                    if (rt != null) { var p = rt.anchoredPosition; p.y = BackY; rt.anchoredPosition = p; }
                }
            }
            catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: BACK option failed: " + ex.Message); }
        }

        DiagnosticLog.Info("MultiplayerHomeMenu: built 'Location Multiplayer Home'.");
        return page;
    }

    private static void BuildOption(GameMenu parent, string label, GameMenu destination)
    {
        try
        {
            new MenuOptionFactory().SetName(label).SetParent(parent).SetNextLocation(destination).Build();
        }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: option '" + label + "' failed: " + ex.Message); }
    }

    private static void BuildOptionWithAction(GameMenu parent, string label, GameMenu destination, System.Action onClick)
    {
        try
        {
            new MenuOptionFactory().SetName(label).SetParent(parent).SetNextLocation(destination).SetOnClick(onClick).Build();
        }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: option '" + label + "' failed: " + ex.Message); }
    }

    /// <summary>
    /// DISCORD row: opens the community invite in the player's browser.
    /// </summary>
    private static void OnDiscordClicked()
    {
        DiagnosticLog.Info("MultiplayerHomeMenu: DISCORD clicked.");
        // A failed OpenURL is only logged; the menu stays usable.
        try { Application.OpenURL(DiscordInvite); }
        catch (Exception ex) { DiagnosticLog.Warning("MultiplayerHomeMenu: OpenURL failed: " + ex.Message); }
    }
}
