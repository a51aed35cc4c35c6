using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.API
{
    /// <summary>
    /// Holds only the wrapped object, so every member reads the live hierarchy.
    /// </summary>
    public class GameMenu
    {
        public GameObject MenuObject { get; }

        // Constructor to initialize the GameMenu with an existing menu object
        internal GameMenu(GameObject originalMenu)
        {
            MenuObject = originalMenu;
        }

        // Finds the object with the menu's title
        private GameObject FindTitle()
        {
            Transform titleTransform = MenuObject.transform.Find("Text");
            return titleTransform != null ? titleTransform.gameObject : null;
        }

        // Property to get or set the menu's title text
        public string Title
        {
            get
            {
                var titleObject = FindTitle();
                if (titleObject == null) return "";
                var titleText = titleObject.GetComponent<Text>();
                return titleText != null ? titleText.text : "";
            }
            // Unlike the getter, the setter requires a child named "Text" with a Text component;
            // otherwise the call throws.
            set => FindTitle().GetComponent<Text>().text = value;
        }

        public Text TextComponent => FindTitle().GetComponentInChildren<Text>();

        // Retrieves all menu options and sorts them by Y position in descending order
        private System.Collections.Generic.List<MenuOption> GetMenuOptions()
        {
            var options = new System.Collections.Generic.List<MenuOption>();
            for (int i = 0; i < MenuObject.transform.childCount; i++)
            {
                var child = MenuObject.transform.GetChild(i).gameObject;
                // Children carrying a Text component, such as the title, are not treated as
                // options.
                if (child.GetComponent<Text>() != null) continue;
                options.Add(new MenuOption(child));
            }

            // Sort by Y position in descending order
            return options.OrderBy(e => -1f * e.OptionObject.transform.localPosition.y).ToList();
        }

        public System.Collections.Generic.List<MenuOption> MenuOptions => GetMenuOptions();

        // Finds a menu option by name, case-insensitive comparison
        public MenuOption Find(string name) =>
            MenuOptions.FirstOrDefault(option => option.OptionObject.gameObject.name.ToLower().Equals(name.ToLower()), null);
    }
}
