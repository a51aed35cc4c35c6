using UnityEngine;

namespace MiSideMultiplayer.API.Factories
{
    /// <summary>
    /// Builds a new, empty menu page from the game's own page (so it has the game's MenuLocation,
    /// layout and title look) and registers it, so MenuManager.Find returns it afterwards.
    /// </summary>
    public class MenuFactory
    {
        private string _objectName;
        private string _title;

        public MenuFactory SetObjectName(string objectName)
        {
            _objectName = objectName;
            return this;
        }

        public MenuFactory SetTitle(string title)
        {
            _title = title;
            return this;
        }

        /// <summary>Null when the menu manager or the game's template page is missing.</summary>
        public GameMenu Build()
        {
            MenuManager manager = MenuManager.Instance;
            GameMenu template = manager?.TemplatePage;
            if (template == null)
            {
                DiagnosticLog.Warning("MenuFactory: no template page to build '" + _objectName + "' from.");
                return null;
            }

            GameObject source = template.MenuObject;
            GameObject pageObject = Object.Instantiate(source, source.transform.parent);
            pageObject.name = _objectName ?? "Location";
            // Only the title is kept; the vanilla options and decorations belong to the template.
            for (int i = pageObject.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = pageObject.transform.GetChild(i);
                if (child.name != "Text") Object.DestroyImmediate(child.gameObject);
            }
            MenuManager.StripLocalization(pageObject);
            MenuLocation location = pageObject.GetComponent<MenuLocation>();
            location.buttonBack = null;
            // A copy of the page on screen starts hidden, like every page not yet opened.
            if (location.active) location.Active(false);

            var page = new GameMenu(pageObject);
            page.Title = _title ?? "";
            manager.Register(page);
            return page;
        }
    }
}
