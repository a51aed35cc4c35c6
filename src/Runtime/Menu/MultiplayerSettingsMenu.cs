/*
 * Builds the multiplayer settings page once and hands its contents to a
 * MultiplayerSettingsController. A later Build call finds the page by name and returns it, with no
 * new controller. Tick and DrawGui forward the per-frame update and GUI calls to that controller.
 * The BACK option returns to the home menu and disposes the controller when it is clicked.
 */
using System;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Settings;
using UnityEngine;

namespace MiSideMultiplayer.Runtime.Menu
{
    internal static class MultiplayerSettingsMenu
    {
        /// <summary>
        /// Used as the object name and as the MenuManager.Find key, which is how a second Build
        /// returns the existing page.
        /// </summary>
        public const string PageName = "Location Multiplayer Settings";
        public const string PageTitle = "SETTINGS";

        // Anchored Y position of the BACK button.
        private const float BackY = -650f;

        /// <summary>
        /// Lives from a successful Build on. Tick and DrawGui do nothing while it is null.
        /// </summary>
        private static MultiplayerSettingsController _controller;

        /// <summary>
        /// Returns null only when MenuManager is missing or the factory fails; a failed populate
        /// still returns the page, with no controller.
        /// </summary>
        public static GameMenu Build(GameMenu homeMenu)
        {
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MultiplayerSettingsMenu: MenuManager not initialized.");
                return null;
            }

            // The existing page is returned before any controller is created, so _controller stays
            // whatever the first Build left.
            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing != null) return existing;

            GameMenu menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (menu == null)
            {
                DiagnosticLog.Warning("MultiplayerSettingsMenu: MenuFactory.Build returned null.");
                return null;
            }

            try
            {
                // Populate adds the page's rows; if it throws, the controller is dropped so Tick
                // and DrawGui do nothing.
                _controller = new MultiplayerSettingsController();
                _controller.Populate(menu);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerSettingsMenu: populate failed:\n" + e.ToString());
                _controller = null;
            }

            if (homeMenu != null)
            {
                try
                {
                    // BACK is created only when a home menu is given; without it the page has no
                    // way back.
                    MenuOption back = new MenuOptionFactory()
                        .SetName("BACK")
                        .SetParent(menu)
                        .SetNextLocation(homeMenu)
                        .SetOnClick(() =>
                        {
                            // Leaving the page commits an edit in progress; the controller and its rows
                            // stay for the next visit, as the page is never built again.
                            try { _controller?.Dispose(); } catch { }
                        })
                        .Build();

                    if (back != null && back.OptionObject != null)
                    {
                        RectTransform rt = back.OptionObject.GetComponent<RectTransform>();
                        if (rt != null)
                        {
                            Vector2 p = rt.anchoredPosition;
                            // Only Y is overridden, placing BACK 650 units below its anchor so it
                            // sits under the settings rows.
                            p.y = BackY;
                            rt.anchoredPosition = p;
                        }
                    }
                }
                catch (Exception e)
                {
                    DiagnosticLog.Warning("MultiplayerSettingsMenu: BACK option failed: " + e.Message);
                }
            }

            DiagnosticLog.Info("MultiplayerSettingsMenu: built 'Location Multiplayer Settings'.");
            return menu;
        }

        /// <summary>
        /// Intended to be called once per frame from outside.
        /// </summary>
        public static void Tick()
        {
            _controller?.Tick();
        }

        /// <summary>
        /// Forwards to the controller's OnGui, so it must be called from a Unity OnGUI pass.
        /// </summary>
        public static void DrawGui()
        {
            _controller?.OnGui();
        }
    }
}
