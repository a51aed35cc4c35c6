using MiSideMultiplayer.API.Factories;
using UnityEngine;

namespace MiSideMultiplayer.API
{
    /// <summary>
    /// Settings pages of other plug-ins, each reached by an entry on the MULTIPLAYER SETTINGS page
    /// that MultiplayerMenuBootstrap adds to the game's options.
    /// </summary>
    public static class SettingsMenuManager
    {
        private const float BackY = -650f;

        /// <summary>
        /// The mod's page, built with its entry and a BACK on the first call; null before the menu
        /// is up or when the MULTIPLAYER SETTINGS page is missing.
        /// </summary>
        public static GameMenu GetModMenu(string modName)
        {
            if (MenuManager.Instance == null || string.IsNullOrWhiteSpace(modName)) return null;
            string pageName = "Location Mod " + modName;
            GameMenu page = MenuManager.Instance.Find(pageName);
            if (page != null) return page;

            GameMenu settings = MenuManager.Instance.Find(MultiplayerMenuBootstrap.PageName);
            if (settings == null)
            {
                DiagnosticLog.Warning("SettingsMenuManager: '" + MultiplayerMenuBootstrap.PageName + "' not built; no page for '" + modName + "'.");
                return null;
            }

            string title = modName.ToUpperInvariant();
            page = new MenuFactory().SetObjectName(pageName).SetTitle(title).Build();
            if (page == null) return null;
            new MenuOptionFactory().SetName(title).SetParent(settings).SetNextLocation(page).Build();
            AddBack(page, settings);
            DiagnosticLog.Info("SettingsMenuManager: built '" + pageName + "'.");
            return page;
        }

        /// <summary>A BACK to target at the foot of the page.</summary>
        internal static void AddBack(GameMenu page, GameMenu target)
        {
            MenuOption back = new MenuOptionFactory().SetName("BACK").SetParent(page).SetNextLocation(target).Build();
            if (back != null)
            {
                RectTransform rt = back.OptionObject.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, BackY);
            }
        }
    }
}
