using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MiSideMultiplayer.API
{
    public class MenuOption
    {
        // Property to access the menu option object
        public GameObject OptionObject { get; }

        // Constructor to initialize the MenuOption with an existing option object
        internal MenuOption(GameObject originalOption)
        {
            OptionObject = originalOption;
        }

        // Method to check if the option is a divider
        public bool IsDivider()
        {
            // Any child with neither a MenuNextLocation nor a ButtonMouseClick counts as a
            // divider.
            return OptionObject.GetComponent<MenuNextLocation>() == null && OptionObject.GetComponent<ButtonMouseClick>() == null;
        }

        // Property to get or set the text of the menu option
        public string Text
        {
            get => OptionObject.GetComponentInChildren<Text>(true).text;
            set => OptionObject.GetComponentInChildren<Text>(true).text = value;
        }

        public Text TextComponent => OptionObject.GetComponentInChildren<Text>();

        // Property to get or set the next menu location
        public GameObject NextLocation
        {
            // Requires a MenuNextLocation component. IsDivider() returning false does not
            // guarantee one, since a ButtonMouseClick alone also passes.
            get => OptionObject.GetComponent<MenuNextLocation>().nextLocation;
            set => OptionObject.GetComponent<MenuNextLocation>().nextLocation = value;
        }

        // Property to get or set the OnClick event handler
        public UnityEvent OnClick
        {
            // Requires a ButtonMouseClick on the option object itself, not on a child.
            get => OptionObject.GetComponent<ButtonMouseClick>().eventClick;
            set => OptionObject.GetComponent<ButtonMouseClick>().eventClick = value;
        }
    }
}
