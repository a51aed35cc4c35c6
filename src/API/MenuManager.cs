using System.Collections.Generic;
using MiSideMultiplayer.API.Events;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.API
{
    /// <summary>
    /// The menu scene's pages, the game's and the plug-in's. A new instance is bound on every load
    /// of the menu scene, so pages of an earlier (destroyed) scene are never handed out.
    /// </summary>
    public class MenuManager
    {
        // The vanilla page whose look the plug-in's pages and options copy.
        private const string TemplatePageName = "Location Menu";
        private const string AuthorPageName = "Location Author";

        public static MenuManager Instance { get; private set; }

        /// <summary>The game's menu controller (on the object tagged "World") that opens pages.</summary>
        internal global::Menu GameMenuController { get; }

        private readonly List<GameMenu> _pages = new List<GameMenu>();

        private MenuManager(global::Menu menu)
        {
            GameMenuController = menu;
        }

        /// <summary>
        /// Called on the menu scene's load, before Menu.Start: binds the game's Menu and its pages,
        /// then tells the listeners that pages can be built.
        /// </summary>
        public static void Initialize()
        {
            GameObject world = GameObject.FindWithTag("World");
            global::Menu menu = world != null ? world.GetComponent<global::Menu>() : null;
            if (menu == null)
            {
                Instance = null;
                DiagnosticLog.Warning("MenuManager: no Menu on the object tagged 'World'.");
                return;
            }

            var manager = new MenuManager(menu);
            // Inactive pages count too: the game shows a page through MenuLocation, not activity.
            foreach (MenuLocation location in Object.FindObjectsOfType<MenuLocation>(true))
                manager._pages.Add(new GameMenu(location.gameObject));
            Instance = manager;
            DiagnosticLog.Info("MenuManager: initialized with " + manager._pages.Count + " game page(s).");

            InitializedMenuManagerEvent.Invoke();
        }

        /// <summary>A page by its GameObject name, or null; pages whose object is gone are dropped.</summary>
        public GameMenu Find(string locationName)
        {
            _pages.RemoveAll(p => p.MenuObject == null);
            return _pages.Find(p => p.MenuObject.name == locationName);
        }

        internal void Register(GameMenu page) => _pages.Add(page);

        /// <summary>The vanilla page that new pages are cloned from.</summary>
        internal GameMenu TemplatePage => Find(TemplatePageName);

        /// <summary>
        /// The first plain option of the template page: clickable, navigating, with a label, and
        /// without the quit behaviour (Menu_RunMouse) that the Exit option carries.
        /// </summary>
        internal GameObject OptionTemplate
        {
            get
            {
                GameMenu page = TemplatePage;
                if (page == null) return null;
                foreach (MenuOption option in page.MenuOptions)
                {
                    GameObject go = option.OptionObject;
                    if (go.GetComponent<ButtonMouseClick>() != null && go.GetComponent<MenuNextLocation>() != null
                        && go.GetComponentInChildren<Text>(true) != null && go.GetComponentInChildren<Menu_RunMouse>(true) == null)
                        return go;
                }
                return null;
            }
        }

        /// <summary>
        /// A copy of the game's scroll view (the Author page's, holding MenuScrolac) under parent,
        /// with its own rows hidden so the caller fills an empty list; null when there is none.
        /// </summary>
        public GameObject CreateScrollViewFromTemplate(RectTransform parent)
        {
            GameMenu author = Find(AuthorPageName);
            MenuScrolac scrolac = author != null ? author.MenuObject.GetComponentInChildren<MenuScrolac>(true) : null;
            if (parent == null || scrolac == null) return null;

            // The scroll view is the page's child that holds the MenuScrolac.
            Transform source = scrolac.transform;
            while (source.parent != null && source.parent != author.MenuObject.transform) source = source.parent;

            GameObject clone = Object.Instantiate(source.gameObject, parent);
            clone.name = source.name;
            clone.SetActive(true);
            Transform content = clone.GetComponentInChildren<MenuScrolac>(true).transform;
            for (int i = 0; i < content.childCount; i++)
                content.GetChild(i).gameObject.SetActive(false);
            return clone;
        }

        /// <summary>
        /// Drops the game's localisation from a copied label, which would otherwise write the
        /// vanilla text back over the plug-in's.
        /// </summary>
        internal static void StripLocalization(GameObject go)
        {
            foreach (Localization_UIText localization in go.GetComponentsInChildren<Localization_UIText>(true))
                Object.DestroyImmediate(localization);
        }
    }
}
