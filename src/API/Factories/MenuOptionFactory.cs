using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace MiSideMultiplayer.API.Factories
{
    /// <summary>
    /// Builds one option of a page from the game's own option: ButtonMouseClick and
    /// MenuNextLocation on the option object, the label in its Text child. Options of a page are
    /// stacked downwards in the order they are built.
    /// </summary>
    public class MenuOptionFactory
    {
        // The first option's y and the step between options, in the page's anchored units.
        private const float FirstOptionY = -100f;
        private const float OptionSpacing = 55f;

        private string _name;
        private string _objectName;
        private GameMenu _parent;
        private GameMenu _nextLocation;
        private Action _onClick;
        private int _placeBefore = -1;

        /// <summary>The label, and the GameObject name unless SetObjectName gives another.</summary>
        public MenuOptionFactory SetName(string name)
        {
            _name = name;
            return this;
        }

        public MenuOptionFactory SetObjectName(string objectName)
        {
            _objectName = objectName;
            return this;
        }

        public MenuOptionFactory SetParent(GameMenu parent)
        {
            _parent = parent;
            return this;
        }

        public MenuOptionFactory SetNextLocation(GameMenu nextLocation)
        {
            _nextLocation = nextLocation;
            return this;
        }

        /// <summary>Runs on click, before the option's MenuNextLocation opens the next page.</summary>
        public MenuOptionFactory SetOnClick(Action onClick)
        {
            _onClick = onClick;
            return this;
        }

        /// <summary>Puts the option at this index of the page's options, moving the later ones down.</summary>
        public MenuOptionFactory PlaceOptionBefore(int index)
        {
            _placeBefore = index;
            return this;
        }

        /// <summary>Null when there is no parent page or no game option to copy.</summary>
        public MenuOption Build()
        {
            if (_parent == null || _parent.MenuObject == null) return null;
            MenuManager manager = MenuManager.Instance;
            GameObject template = manager?.OptionTemplate;
            if (template == null)
            {
                DiagnosticLog.Warning("MenuOptionFactory: no game option to build '" + _name + "' from.");
                return null;
            }

            List<MenuOption> existing = _parent.MenuOptions;
            float y = FirstOptionY - OptionSpacing * existing.Count;
            if (_placeBefore >= 0 && _placeBefore < existing.Count)
            {
                // Take the slot of the option at the index and push it and those below it down.
                y = AnchoredY(existing[_placeBefore]);
                float step = _placeBefore > 0 ? AnchoredY(existing[_placeBefore - 1]) - y : OptionSpacing;
                for (int i = _placeBefore; i < existing.Count; i++)
                {
                    RectTransform moved = existing[i].OptionObject.GetComponent<RectTransform>();
                    moved.anchoredPosition = new Vector2(moved.anchoredPosition.x, moved.anchoredPosition.y - step);
                }
            }

            GameObject go = UnityEngine.Object.Instantiate(template, _parent.MenuObject.transform);
            go.name = _objectName ?? _name ?? "Option";
            go.SetActive(true);
            MenuManager.StripLocalization(go);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, y);

            var option = new MenuOption(go);
            option.Text = _name ?? "";

            // A fresh event drops whatever the game's option did on click.
            ButtonMouseClick click = go.GetComponent<ButtonMouseClick>();
            click.eventClick = new UnityEvent();
            if (_onClick != null) click.eventClick.AddListener(_onClick);

            MenuNextLocation next = go.GetComponent<MenuNextLocation>();
            if (_nextLocation == null || _nextLocation.MenuObject == null)
            {
                UnityEngine.Object.DestroyImmediate(next);
            }
            else
            {
                next.nextLocation = _nextLocation.MenuObject;
                next.menu = manager.GameMenuController;
                next.changeCase = null;
            }
            return option;
        }

        private static float AnchoredY(MenuOption option) => option.OptionObject.GetComponent<RectTransform>().anchoredPosition.y;
    }
}
