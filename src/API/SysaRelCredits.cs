using System.Collections.Generic;
using MiSideMultiplayer.API.Credits;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.API.UI;
using MiSideMultiplayer.Runtime.Menu.Patches;
using MiSideMultiplayer.Runtime.Menu.UI;
using UnityEngine;

namespace MiSideMultiplayer.API
{
    /// <summary>
    /// Credits pages for other plug-ins, laid out as the multiplayer CREDITS page: a scroll view
    /// holding a credits section that fades with the page, and BACK below the title.
    /// </summary>
    public static class SysaRelCredits
    {
        private const float ScrollViewYOffset = -220f;
        private const float ScrollViewHeight = 530f;
        private const float BottomPadding = 40f;
        private const float BackY = -150f;

        /// <summary>The page registered under menuName, built on the first call; null without a menu manager.</summary>
        public static GameMenu BuildMenu(string menuName, string menuTitle, GameMenu backTarget,
            List<CreditEntry> entries, CreditsStyle style)
        {
            if (MenuManager.Instance == null) return null;
            GameMenu existing = MenuManager.Instance.Find(menuName);
            if (existing != null) return existing;

            GameMenu page = new MenuFactory().SetObjectName(menuName).SetTitle(menuTitle).Build();
            if (page == null) return null;

            RectTransform content = ScrollViewFactory.Build(page.MenuObject.GetComponent<RectTransform>(),
                ScrollViewFactory.DefaultViewportWidth, ScrollViewHeight, ScrollViewYOffset);
            RectTransform section = BuildSection(content, entries, style);
            if (section != null)
                content.sizeDelta = new Vector2(content.sizeDelta.x, section.sizeDelta.y + BottomPadding);

            if (content != null)
            {
                // The scroll view is the page's child holding the content; it fades with the page.
                Transform scrollView = content;
                while (scrollView.parent != page.MenuObject.transform) scrollView = scrollView.parent;
                CanvasGroup group = scrollView.GetComponent<CanvasGroup>() ?? scrollView.gameObject.AddComponent<CanvasGroup>();
                CanvasGroupFader fader = scrollView.gameObject.AddComponent<CanvasGroupFader>();
                fader.Initialize(group, startVisible: false);
                MenuLocationActiveFadePatch.Register(page.MenuObject.GetComponent<MenuLocation>(), fader);
            }

            if (backTarget != null)
            {
                MenuOption back = new MenuOptionFactory().SetName("BACK").SetParent(page).SetNextLocation(backTarget).Build();
                if (back != null)
                {
                    RectTransform rt = back.OptionObject.GetComponent<RectTransform>();
                    rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, BackY);
                    page.MenuObject.GetComponent<MenuLocation>().buttonBack = back.OptionObject;
                }
            }

            DiagnosticLog.Info("SysaRelCredits: built '" + menuName + "'.");
            return page;
        }

        /// <summary>A credits section under parent; null when parent is null.</summary>
        public static RectTransform BuildSection(RectTransform parent, List<CreditEntry> entries, CreditsStyle style)
            => CreditsBuilder.BuildSection(parent, entries, style);
    }
}
