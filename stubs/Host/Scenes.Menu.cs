// Stand-in for the game's scenes: see Scenes.cs. The main menu ("SceneMenu"): the Menu on the
// object tagged "World", the pages under "MenuGame/Canvas" that the plug-in finds, clones or
// re-points, and the interface's BlackScreen on the object tagged "Game".
using UnityEngine;
using UnityEngine.UI;

namespace StandIn.Host
{
    internal static partial class Scenes
    {
        private static void BuildMenu()
        {
            GameObject world = Make("Menu", null, typeof(global::Menu), typeof(ButtonMouseMenu));
            world.tag = "World";
            var menu = world.GetComponent<global::Menu>();
            // The game's menu music, which the multiplayer pages pause.
            Make("Music", world.transform, typeof(AudioSource)).GetComponent<AudioSource>().Play();

            GameObject canvas = Make("Canvas", Path(null, "MenuGame").transform, typeof(RectTransform), typeof(Canvas));
            Make("Loading", canvas.transform, typeof(RectTransform));

            GameObject main = Page(canvas, "Location Menu", "MENU");
            GameObject options = Page(canvas, "Location MainOptions", "OPTIONS");
            GameObject author = Page(canvas, "Location Author", "AUTHORS");
            GameObject exit = Page(canvas, "Location ExitGame", "EXIT THE GAME?");

            Option(menu, main, "Button Options", "OPTIONS", 0, options);
            Option(menu, main, "Button Author", "AUTHORS", 1, author);
            Make("Button", Option(menu, main, "Button Exit", "EXIT", 2, exit).transform, typeof(RectTransform), typeof(Menu_RunMouse));

            string[] optionLabels = { "GAME", "GRAPHICS", "SOUND", "CONTROLS", "LANGUAGE" };
            for (int i = 0; i < optionLabels.Length; i++) Option(menu, options, "Button " + optionLabels[i], optionLabels[i], i, null);
            Option(menu, options, "Button Back", "BACK", optionLabels.Length, main);

            // The Author page's scroll view: Scroll View / Viewport / Content (MenuScrolac) with rows.
            GameObject scrollView = Make("Scroll View", author.transform, typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            GameObject viewport = Make("Viewport", scrollView.transform, typeof(RectTransform), typeof(Image), typeof(Mask));
            GameObject content = Make("Content", viewport.transform, typeof(RectTransform), typeof(MenuScrolac));
            var scroll = scrollView.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            Label(Make("Header", content.transform, typeof(RectTransform), typeof(Text), typeof(Outline)), "DEVELOPERS", 40);
            Label(Make("Name", content.transform, typeof(RectTransform), typeof(Text)), "THE GAME'S AUTHORS", 28);
            Make("Line", content.transform, typeof(RectTransform), typeof(Image));
            Option(menu, author, "Button Back", "BACK", 0, main);

            Option(menu, exit, "Button Yes", "YES", 0, null);
            Make("Button", Option(menu, exit, "Button No", "NO", 1, main).transform, typeof(RectTransform));

            menu.firstLocation = main;

            GameObject game = Make("Game");
            game.tag = "Game";
            Make("BlackScreen", Path(game.transform, "Interface").transform, typeof(RectTransform), typeof(BlackScreen));
        }

        /// <summary>A page: its MenuLocation and its title "Text".</summary>
        private static GameObject Page(GameObject canvas, string name, string title)
        {
            GameObject page = Make(name, canvas.transform, typeof(RectTransform), typeof(MenuLocation));
            Label(Make("Text", page.transform, typeof(RectTransform), typeof(Text), typeof(Localization_UIText)), title, 60);
            return page;
        }

        /// <summary>An option: ButtonMouseClick and MenuNextLocation on it, its label in "Text", stacked by index.</summary>
        private static GameObject Option(global::Menu menu, GameObject page, string name, string label, int index, GameObject next)
        {
            GameObject option = Make(name, page.transform, typeof(RectTransform), typeof(ButtonMouseClick), typeof(MenuNextLocation));
            ((RectTransform)option.transform).anchoredPosition = new Vector2(0f, -100f - 55f * index);
            var nextLocation = option.GetComponent<MenuNextLocation>();
            nextLocation.menu = menu;
            nextLocation.nextLocation = next;
            Label(Make("Text", option.transform, typeof(RectTransform), typeof(Text), typeof(Localization_UIText)), label, 40);
            return option;
        }

        private static void Label(GameObject go, string text, int size)
        {
            var label = go.GetComponent<Text>();
            label.text = text;
            label.fontSize = size;
        }
    }
}
