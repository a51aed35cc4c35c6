/*
 * Builds the mode-select page that MenuPatch.StartPrefix sets as the menu's first location. An
 * existing page with the same name is returned as is, so repeated Start calls add nothing twice.
 * Otherwise it resolves the vanilla target pages, builds the multiplayer page and rewires the
 * vanilla exit buttons back to this page. It then adds SINGLEPLAYER, MULTIPLAYER and EXIT, each
 * only when its target was found. Each step has its own try block, so a failure drops only that
 * part.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// Builds the "Location Mode Select" page. It holds three buttons: SINGLEPLAYER
    /// (-> vanilla "Location Menu"), MULTIPLAYER (-> the page built by
    /// MultiplayerMenu.Build) and EXIT (-> vanilla "Location ExitGame").
    /// </summary>
    internal static class ModeSelectMenu
    {
        public const string PageName = "Location Mode Select";
        public const string PageTitle = "SELECT MODE";

        public const string SinglePlayerLabel = "SINGLEPLAYER";
        public const string MultiplayerLabel = "MULTIPLAYER";
        public const string ExitLabel = "EXIT";

        // Vanilla menu names. The Multiplayer page is built by MultiplayerMenu.Build().
        public const string VanillaMainMenu = "Location Menu";
        public const string MultiplayerMenuName = "Location Multiplayer";
        public const string ExitMenu = "Location ExitGame";

        /// <summary>
        /// Vertical anchored position applied to EXIT only; the other options keep the positions
        /// the factory gives them.
        /// </summary>
        private const float ExitY = -350f;

        public static GameMenu Build()
        {
            if (MenuManager.Instance == null) { DiagnosticLog.Warning("ModeSelectMenu: MenuManager not initialized."); return null; }

            // An early return here also skips the exit rewiring and option creation, which were
            // done by the first build.
            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing != null) return existing;

            GameMenu menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            // Returning null makes MenuPatch keep the vanilla first location.
            if (menu == null) { DiagnosticLog.Warning("ModeSelectMenu: MenuFactory.Build returned null."); return null; }

            // Resolve each vanilla target page separately so one failure does not skip the others.
            GameMenu vanillaMainMenu = null;
            try { vanillaMainMenu = MenuManager.Instance.Find(VanillaMainMenu); }
            catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: find vanilla menu failed: " + ex.Message); }
            if (vanillaMainMenu == null)
                DiagnosticLog.Warning("ModeSelectMenu: could not find 'Location Menu'.");

            GameMenu exitGame = null;
            try { exitGame = MenuManager.Instance.Find(ExitMenu); }
            catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: find exit menu failed: " + ex.Message); }
            if (exitGame == null)
                DiagnosticLog.Warning("ModeSelectMenu: could not find 'Location ExitGame'.");

            GameMenu multi = null;
            // Built before the options so that MULTIPLAYER has a target; it is given the new page.
            try { multi = MultiplayerMenu.Build(menu); }
            catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: MultiplayerMenu.Build threw:\n" + ex.ToString()); multi = null; }

            if (vanillaMainMenu != null)
            {
                // The vanilla main menu's Exit becomes BACK to this page, so SINGLEPLAYER then
                // BACK returns here.
                try { MenuTweaks.ConvertExitToBack(vanillaMainMenu, menu); }
                catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: ConvertExitToBack failed: " + ex.Message); }
            }

            if (exitGame != null)
            {
                // exitGame only guards this call; PointExitGameNoButtonTo looks up "Location
                // ExitGame" again by itself.
                try { MenuTweaks.PointExitGameNoButtonTo(menu); }
                catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: PointExitGameNoButtonTo failed: " + ex.Message); }
            }

            // SINGLEPLAYER drops into the vanilla main menu unchanged.
            if (vanillaMainMenu != null)
            {
                try
                {
                    new MenuOptionFactory()
                        .SetName(SinglePlayerLabel)
                        .SetParent(menu)
                        .SetNextLocation(vanillaMainMenu)
                        .Build();
                }
                catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: SINGLEPLAYER option failed: " + ex.Message); }
            }

            // MULTIPLAYER opens the multiplayer page; when not logged in, the page
            // is reset to its not-logged-in state on click.
            if (multi != null)
            {
                try
                {
                    new MenuOptionFactory()
                        .SetName(MultiplayerLabel)
                        .SetParent(menu)
                        .SetNextLocation(multi)
                        .SetOnClick(delegate {
                            // The login state is read at click time, not when the page is built.
                            if (MultiplayerMenu.CurrentState != MultiplayerMenu.LoginState.LoggedIn)
                                MultiplayerMenu.SetNotLoggedIn();
                        })
                        .Build();
                }
                catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: MULTIPLAYER option failed: " + ex.Message); }
            }
            else
            {
                // No MULTIPLAYER option is added, and the page still shows SINGLEPLAYER and EXIT
                // when their targets exist.
                DiagnosticLog.Warning("ModeSelectMenu: multiplayer menu unavailable this session.");
            }

            // EXIT points directly to the vanilla "Location ExitGame".
            if (exitGame != null)
            {
                try
                {
                    MenuOption exitOption = new MenuOptionFactory()
                        .SetName(ExitLabel)
                        .SetParent(menu)
                        .SetNextLocation(exitGame)
                        .Build();
                    // Place the EXIT option explicitly at ExitY.
                    if (exitOption != null && exitOption.OptionObject != null)
                    {
                        RectTransform er = exitOption.OptionObject.GetComponent<RectTransform>();
                        if (er != null)
                        {
                            var ap = er.anchoredPosition;
                            // Only y changes; the factory's x position is kept.
                            ap.y = ExitY;
                            er.anchoredPosition = ap;
                        }
                    }
                }
                catch (Exception ex) { DiagnosticLog.Warning("ModeSelectMenu: EXIT option failed: " + ex.Message); }
            }

            // Logged and returned even when some options failed, as long as MenuFactory built the
            // page.
            DiagnosticLog.Info("ModeSelectMenu: built 'Location Mode Select'.");
            return menu;
        }
    }
}
