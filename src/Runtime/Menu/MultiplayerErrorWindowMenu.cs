/*
 * Shows a modal error page inside the game's menu system and reports the user's choice through a
 * one-shot callback. Build finds or creates the page, and EnsureChildren adds a body text, an
 * optional icon, three buttons under the title object and a hidden navigator option. Show fills in
 * the text and button layout, then opens the page. Button events, and the keys and mouse clicks
 * polled by Tick, all end in Fire, which returns to the saved page, closes the modal and calls the
 * callback. All state is static, and the show/fire generation counters limit each Show to one
 * result.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// Reusable modal-style error window for the Mode Select flow.
    ///
    /// Transitions are driven through a hidden navigator MenuOption whose
    /// nextLocation we set right before calling Click(), with a direct
    /// fallback through the game's Menu when that does not take effect.
    ///
    /// Buttons live as children of the title's "Text" GameObject and use
    /// the game's ButtonMouseClick component, with a UnityEngine.UI.Button
    /// wired as a fallback. Show() enables the buttons that the requested
    /// layout needs.
    /// </summary>
    internal static class MultiplayerErrorWindowMenu
    {
        public const string PageName = "Location Multiplayer Error";
        public const string PageTitle = "ERROR";
        /// <summary>
        /// ParkOffscreen gives the navigator option this Y offset, far outside the page, so the
        /// option stays usable for Click() but is not seen.
        /// </summary>
        private const float OffscreenY = -9000f;

        /// <summary>
        /// Cached page wrapper. Helpers check both it and its MenuObject, because the Unity object
        /// can be destroyed while this static reference remains.
        /// </summary>
        private static GameMenu _menu;
        private static Text _bodyText;
        private static MenuOption _btnPrimary;
        private static MenuOption _btnSecondary;
        private static MenuOption _btnTertiary;
        private static MenuOption _navigator;

        /// <summary>
        /// The result reported by the first button, by Enter/Space and, outside the Yes layouts, by
        /// Escape. ApplyButtons sets it to OK or Yes on each Show.
        /// </summary>
        private static ErrorWindowResult _primaryResult = ErrorWindowResult.OK;
        private static Action<ErrorWindowResult> _callback;
        /// <summary>
        /// The page Fire opens after a choice. Show resolves it before the page is shown, and Fire
        /// takes it and clears it.
        /// </summary>
        private static GameMenu _returnTo;
        /// <summary>
        /// Show increments _showGeneration, and Fire copies it into _firedGeneration, so equal
        /// values mean this Show already has its result. Example: the first Show makes them 1 and
        /// -1, and the first click sets fired to 1. A second event for the same click then sees 1
        /// == 1 and is dropped.
        /// </summary>
        private static int _showGeneration;
        private static int _firedGeneration = -1;
        /// <summary>
        /// Mouse state seen by the previous Tick, so a press is counted only once.
        /// </summary>
        private static bool _manualPointerWasDown;

        public static GameMenu Menu => _menu;

        // ============================================================
        // Page build
        // ============================================================

        public static GameMenu Build()
        {
            // Returns null with a warning when the menu manager is absent or the factory fails.
            // Otherwise it reuses a page already registered under PageName, so repeated calls
            // create no duplicates. It also re-runs EnsureChildren every time, which recreates any
            // destroyed pieces.
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: MenuManager not initialized.");
                return null;
            }

            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing == null)
            {
                existing = new MenuFactory()
                    .SetObjectName(PageName)
                    .SetTitle(PageTitle)
                    .Build();

                if (existing == null)
                {
                    DiagnosticLog.Warning("MultiplayerErrorWindowMenu: MenuFactory.Build returned null.");
                    return null;
                }

                DiagnosticLog.Info("MultiplayerErrorWindowMenu: built 'Location Multiplayer Error'.");
            }

            _menu = existing;
            EnsureChildren();
            return _menu;
        }

        private static void EnsureChildren()
        {
            // Body, icon and buttons are parented under the page's "Text" child when one exists.
            // Find returning null or throwing both fall back to the page root.
            if (_menu == null || _menu.MenuObject == null) return;

            Transform titleTf = null;
            try
            {
                Transform viaText = _menu.MenuObject.transform.Find("Text");
                if (viaText != null) titleTf = viaText;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: title lookup failed: " + ex.Message);
            }

            if (titleTf == null) titleTf = _menu.MenuObject.transform;

            // Unity's == treats a destroyed component as null, so a body destroyed with its page
            // is rebuilt here.
            if (_bodyText == null)
                BuildBody(titleTf);

            TryBuildIcon(titleTf);

            // A button is recreated only when its wrapper or GameObject is gone, and surviving
            // buttons are kept. A failed build leaves the field null, and later helpers skip
            // nulls.
            if (!HasLiveOption(_btnPrimary))
                _btnPrimary = BuildVisibleButton("OK", _menu, () => Fire(ErrorWindowResult.OK));

            if (!HasLiveOption(_btnSecondary))
                _btnSecondary = BuildVisibleButton("NO", _menu, () => Fire(ErrorWindowResult.No));

            if (!HasLiveOption(_btnTertiary))
                _btnTertiary = BuildVisibleButton("CANCEL", _menu, () => Fire(ErrorWindowResult.Cancel));

            // Re-attach the click listeners every time the page is ensured.
            EnsureButtonClick(_btnPrimary,   PrimaryButtonClicked);
            EnsureButtonClick(_btnSecondary, SecondaryButtonClicked);
            EnsureButtonClick(_btnTertiary,  TertiaryButtonClicked);

            // Reparenting must happen before PositionButtons, because anchoredPosition is measured
            // against the parent.
            ReparentButtonToTitle(_btnPrimary,   titleTf);
            ReparentButtonToTitle(_btnSecondary, titleTf);
            ReparentButtonToTitle(_btnTertiary,  titleTf);
            PositionButtons();

            // The navigator is parked on every call, not only when it is first built.
            if (!HasLiveOption(_navigator))
                _navigator = BuildNavigator(_menu);
            ParkOffscreen(_navigator);
            // This runs on every call, so a MenuNextLocation on a surviving button is removed as
            // well as one on a fresh build.
            RemoveButtonNavigation(_btnPrimary);
            RemoveButtonNavigation(_btnSecondary);
            RemoveButtonNavigation(_btnTertiary);
        }

        private static bool HasLiveOption(MenuOption option)
        {
            // Unity's overloaded == also makes a destroyed OptionObject count as missing here.
            return option != null && option.OptionObject != null;
        }

        private static void BuildBody(Transform titleTf)
        {
            // Anchored at the parent's left edge and vertical middle, 78 units lower, 620 by 64.
            // Long lines run past the box instead of wrapping, and extra lines are cut.
            // raycastTarget is off so the text never takes clicks meant for the buttons.
            var go = new GameObject("Body");
            go.transform.SetParent(titleTf, false);
            go.AddComponent<RectTransform>();
            go.AddComponent<Text>();

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(0f, -78f);
            rt.sizeDelta = new Vector2(620f, 64f);

            _bodyText = go.GetComponent<Text>();
            _bodyText.alignment = TextAnchor.MiddleLeft;
            _bodyText.color = Color.white;
            _bodyText.fontSize = 30;
            _bodyText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _bodyText.verticalOverflow = VerticalWrapMode.Truncate;
            _bodyText.raycastTarget = false;

            // Uses the game's shared font when one is set, and keeps the default Text font
            // otherwise.
            if (GlobalGame.fontUse != null)
                _bodyText.font = GlobalGame.fontUse;
        }

        private static MenuOption BuildVisibleButton(string label, GameMenu parent, Action onClick)
        {
            // The window is modal: the button's MenuNextLocation is removed
            // so that the page does not navigate away on its own.
            try
            {
                // Any exception yields null, so callers must tolerate a missing button.
                MenuOption btn = new MenuOptionFactory()
                    .SetName(label)
                    .SetParent(parent)
                    .SetNextLocation(parent)
                    .SetOnClick(onClick)
                    .Build();

                if (btn != null && btn.OptionObject != null)
                {
                    MenuNextLocation nextLocation = btn.OptionObject.GetComponent<MenuNextLocation>();
                    if (nextLocation != null)
                        UnityEngine.Object.Destroy(nextLocation);

                    ButtonMouseClick clickButton = btn.OptionObject.GetComponent<ButtonMouseClick>();
                    if (clickButton != null)
                        clickButton.ActivationInteractive(true);
                }

                return btn;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: button '" + label + "' failed: " + ex.Message);
                return null;
            }
        }

        private static void EnsureButtonClick(MenuOption option, Action handler)
        {
            // Nothing is wired unless the option, its object and the handler all exist.
            if (option == null || option.OptionObject == null || handler == null) return;

            // Wire the game's ButtonMouseClick first, then a UnityEngine.UI
            // Button as a fallback.
            try
            {
                // ButtonMouseClick is added when absent, and its event is created when null. The
                // event is then cleared and given the single handler, so repeated EnsureChildren
                // calls never stack listeners.
                var clickButton = option.OptionObject.GetComponent<ButtonMouseClick>();
                if (clickButton == null)
                    clickButton = option.OptionObject.AddComponent<ButtonMouseClick>();

                if (clickButton != null)
                {
                    clickButton.ActivationInteractive(true);
                    if (clickButton.eventClick == null)
                        clickButton.eventClick = new UnityEngine.Events.UnityEvent();
                    clickButton.eventClick.RemoveAllListeners();
                    clickButton.eventClick.AddListener(handler);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: custom click wiring failed: " + ex.Message);
            }

            try
            {
                // The Unity Button is looked for on the object, then among its children including
                // inactive ones, and is added if neither has one. Both click paths can report the
                // same click; Fire's generation check drops the second report.
                Button button = option.OptionObject.GetComponent<Button>();
                if (button == null)
                    button = option.OptionObject.GetComponentInChildren<Button>(true);

                if (button == null)
                    button = option.OptionObject.AddComponent<Button>();

                if (button != null)
                {
                    Graphic graphic = button.targetGraphic;
                    if (graphic == null)
                        graphic = option.OptionObject.GetComponentInChildren<Graphic>(true);

                    // A Button needs a Graphic to receive raycasts, so a fully transparent Image
                    // is added to serve as the hit area.
                    if (graphic == null)
                    {
                        Image image = option.OptionObject.AddComponent<Image>();
                        image.color = new Color(1f, 1f, 1f, 0f);
                        image.raycastTarget = true;
                        graphic = image;
                    }

                    button.targetGraphic = graphic;
                    if (graphic != null)
                        graphic.raycastTarget = true;

                    button.enabled = true;
                    button.interactable = true;

                    // Navigation mode None stops arrow keys or a gamepad from moving the selection
                    // between buttons.
                    var navigation = button.navigation;
                    navigation.mode = Navigation.Mode.None;
                    button.navigation = navigation;

                    // Listeners are cleared before adding, so this button keeps exactly one
                    // handler.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(handler);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: Unity Button fallback wiring failed: " + ex.Message);
            }
        }

        private static void PrimaryButtonClicked()
        {
            // Reads _primaryResult at click time, so one listener reports OK or Yes depending on
            // the current layout.
            Fire(_primaryResult);
        }

        private static void SecondaryButtonClicked()
        {
            Fire(ErrorWindowResult.No);
        }

        private static void TertiaryButtonClicked()
        {
            Fire(ErrorWindowResult.Cancel);
        }

        /// <summary>
        /// Manual keyboard and mouse polling fallback for the primary button.
        /// Active while the modal is visible, and only until a result has been
        /// fired for the current Show() generation.
        /// </summary>
        public static void Tick()
        {
            // Input.GetKeyDown and GetMouseButtonDown are true only during the frame of a press,
            // so this fallback works only when called every frame. A missing page or primary
            // button resets the pointer flag and exits.
            if (_menu == null || _menu.MenuObject == null || _btnPrimary == null || _btnPrimary.OptionObject == null)
            {
                _manualPointerWasDown = false;
                return;
            }

            // Stops once the primary button is inactive, the page is not active or this Show has
            // already fired, so no second result comes from polling.
            if (!_btnPrimary.OptionObject.activeInHierarchy || !IsLocationActive(_menu) || _firedGeneration == _showGeneration)
            {
                _manualPointerWasDown = false;
                return;
            }

            try
            {
                // Enter and Space report the primary result, which is Yes in the Yes/No layouts.
                // Escape reports Cancel or No in those layouts, and OK otherwise.
                if (Input.GetKeyDown(KeyCode.Return)
                    || Input.GetKeyDown(KeyCode.KeypadEnter)
                    || Input.GetKeyDown(KeyCode.Space))
                {
                    Fire(_primaryResult);
                    return;
                }

                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    // With Yes as the primary result, Cancel is chosen only while the tertiary
                    // object is itself active, which is the YesNoCancel layout.
                    if (_primaryResult != ErrorWindowResult.Yes)
                        Fire(_primaryResult);
                    else if (HasLiveOption(_btnTertiary) && _btnTertiary.OptionObject.activeSelf)
                        Fire(ErrorWindowResult.Cancel);
                    else
                        Fire(ErrorWindowResult.No);
                    return;
                }

                // A click counts only when no press was seen on the previous poll and the cursor
                // is inside the primary button's rectangle.
                bool down = Input.GetMouseButtonDown(0);
                if (down && !_manualPointerWasDown && PointerOverPrimaryButton())
                    Fire(_primaryResult);

                _manualPointerWasDown = down;
            }
            catch (Exception ex)
            {
                // Exceptions here are logged at verbose level, and the frame is skipped.
                DiagnosticLog.Verbose("MultiplayerErrorWindowMenu: manual input fallback unavailable: " + ex.Message);
            }
        }

        private static bool PointerOverPrimaryButton()
        {
            // The rectangle test needs a null camera for a screen-space overlay canvas and the
            // canvas's world camera otherwise. If the canvas lookup throws, null is used.
            var rt = _btnPrimary.OptionObject.GetComponent<RectTransform>();
            if (rt == null) return false;

            Camera uiCamera = null;
            try
            {
                var canvas = _btnPrimary.OptionObject.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    uiCamera = canvas.worldCamera;
            }
            catch { /* fall back to no camera (screen-space overlay) */ }

            return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, uiCamera);
        }

        private static void RemoveButtonNavigation(MenuOption option)
        {
            // Without a MenuNextLocation, a pressed button leaves navigation to Fire.
            // Object.Destroy takes effect at the end of the frame, so the component lingers until
            // then.
            if (option == null || option.OptionObject == null) return;

            try
            {
                MenuNextLocation nextLocation = option.OptionObject.GetComponent<MenuNextLocation>();
                if (nextLocation != null)
                    UnityEngine.Object.Destroy(nextLocation);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: removing button navigation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a hidden trampoline option whose nextLocation we set
        /// before calling Click() to drive navigation between locations.
        /// </summary>
        private static MenuOption BuildNavigator(GameMenu parent)
        {
            // The navigator keeps its MenuNextLocation, which NavigateTo rewrites before each
            // Click. Returns null on any exception.
            try
            {
                MenuOption nav = new MenuOptionFactory()
                    .SetName("__navigator")
                    .SetParent(parent)
                    .SetNextLocation(parent)
                    .SetObjectName("__navigator")
                    .Build();

                DiagnosticLog.Info("MultiplayerErrorWindowMenu: navigator built.");
                return nav;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigator build failed: " + ex.Message);
                return null;
            }
        }

        private static void ParkOffscreen(MenuOption opt)
        {
            // Only y is moved, and x and size stay as built. The label is made fully transparent
            // so it shows nothing even if laid out on screen.
            if (opt == null || opt.OptionObject == null) return;
            try
            {
                var rt = opt.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    var pos = rt.anchoredPosition;
                    pos.y = OffscreenY;
                    rt.anchoredPosition = pos;
                }

                var textEl = opt.OptionObject.GetComponentInChildren<Text>();
                if (textEl != null)
                    textEl.color = new Color(0f, 0f, 0f, 0f);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: park failed: " + ex.Message);
            }
        }

        private static void ReparentButtonToTitle(MenuOption opt, Transform titleTf)
        {
            if (opt == null || opt.OptionObject == null || titleTf == null)
                return;

            // Skips SetParent when the button is already under the title. worldPositionStays false
            // keeps local values, which PositionButtons then overwrites.
            if (opt.OptionObject.transform.parent == titleTf)
                return;

            try { opt.OptionObject.transform.SetParent(titleTf, false); }
            catch (Exception ex) { DiagnosticLog.Warning("MultiplayerErrorWindowMenu: reparent failed: " + ex.Message); }
        }

        private static void PositionButtons()
        {
            // Buttons are 220 wide with a 20 gap, so slots sit 240 apart and startX centres the
            // row. Three live buttons: -(3*220 + 2*20)*0.5 + 110 = -240, giving x = -240, 0 and
            // 240. One live button gives x = 0. The count uses live objects, not active ones, so
            // in the OK layout the lone primary still sits at -240.
            MenuOption[] buttons = { _btnPrimary, _btnSecondary, _btnTertiary };
            int liveCount = 0;
            foreach (MenuOption option in buttons)
            {
                if (option != null && option.OptionObject != null)
                    liveCount++;
            }

            if (liveCount == 0) return;

            float startX = -(liveCount * 220f + (liveCount - 1) * 20f) * 0.5f + 110f;
            int slot = 0;
            foreach (MenuOption btn in buttons)
            {
                if (btn == null || btn.OptionObject == null) continue;
                var rt = btn.OptionObject.GetComponent<RectTransform>();
                if (rt != null)
                {
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot     = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = new Vector2(startX + slot * 240f, -240f);
                    // Only the width is forced; the height stays as built.
                    rt.sizeDelta = new Vector2(220f, rt.sizeDelta.y);
                }
                slot++;
            }
        }

        private static void TryBuildIcon(Transform titleTf)
        {
            // Best-effort: skip silently if the sprite is null.
            if (_menu == null || _menu.MenuObject == null || titleTf == null) return;
            // The name check keeps repeated EnsureChildren calls from adding a second icon.
            if (titleTf.Find("WarningIcon") != null) return;

            Sprite sprite = ErrorWindowIcon.Load();
            if (sprite == null) return;

            var go = new GameObject("WarningIcon");
            go.transform.SetParent(titleTf, false);
            go.AddComponent<RectTransform>();
            go.AddComponent<Image>();

            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0.5f);
            rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            // Placed 160 units right of the parent's left edge, vertically centred, 72 by 72 with
            // its aspect ratio kept.
            rt.anchoredPosition = new Vector2(160f, 0f);
            rt.sizeDelta = new Vector2(72f, 72f);

            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        // ============================================================
        // Show / Hide
        // ============================================================

        /// <summary>
        /// Public entry. Wires the page, jumps to it via the navigator
        /// trampoline, and calls the callback when the user picks a
        /// button. Callback fires exactly once per Show call.
        /// </summary>
        public static void Show(GameMenu returnTo, string message, ErrorWindowButtons buttons, Action<ErrorWindowResult> onResult, string title = PageTitle)
        {
            DiagnosticLog.Info("MultiplayerErrorWindowMenu: Show ENTER.");

            // The return page is resolved before Build, because ResolveReturnTarget may rebuild
            // the menu chain. If neither the requested page nor a named page exists, the world
            // Menu's first location or "Location Menu" is used.
            GameMenu requestedReturn = returnTo;
            GameMenu destination = ResolveReturnTarget(requestedReturn) ?? ResolveFirstMenuLocation();

            // If the page can't be built, the user is sent straight to the destination and the
            // callback receives OK at once, so the caller still gets a result.
            if (Build() == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: Show failed, menu not built.");
                if (destination != null)
                {
                    bool shown = ForceNavigateTo(destination);
                    if (!shown)
                        SetLocationActive(destination, true);
                }

                if (onResult != null)
                    onResult(ErrorWindowResult.OK);

                return;
            }

            _returnTo = destination;

            if (_returnTo == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: no return page is available; OK will hide the dialog.");
            }

            // ResolveReturnTarget returns the same reference when the requested page is live, so
            // this warns only when a substitute was chosen.
            if (requestedReturn != null && !ReferenceEquals(_returnTo, requestedReturn))
            {
                string requestedName = _returnTo != null && _returnTo.MenuObject != null ? _returnTo.MenuObject.name : "<none>";
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: requested return page is unavailable; using '" + requestedName + "'.");
            }

            // Incrementing the generation and resetting _firedGeneration re-arms Fire and Tick. A
            // previous Show that never fired loses its callback here, and that callback is never
            // called.
            _callback = onResult;
            _showGeneration++;
            _firedGeneration = -1;

            // A null or empty title falls back to PageTitle, and a null message becomes an empty
            // body.
            try { _menu.Title = string.IsNullOrEmpty(title) ? PageTitle : title; }
            catch (Exception ex) { DiagnosticLog.Warning("MultiplayerErrorWindowMenu: could not set title: " + ex.Message); }

            if (_bodyText != null)
                _bodyText.text = message ?? "";

            // The layout is applied before navigating, so FindFocusTarget finds the primary button
            // active and can pass it to the navigator as focus.
            ApplyButtons(buttons);

            // NavigateTo returning true only means Click() ran, so the page's active state is also
            // checked before the fallback runs.
            bool navigated = NavigateTo(_menu);
            if (!navigated || !IsLocationActive(_menu))
            {
                // Fallback: open the location directly through the game's
                // Menu, or activate it if that does not work either.
                if (_menu.MenuObject != null && !ForceNavigateTo(_menu))
                    SetLocationActive(_menu, true);
            }

            try
            {
                // After navigation, the primary button is activated again and made the EventSystem
                // selection. The null-conditional skips the selection when there is no current
                // EventSystem.
                if (_btnPrimary != null && _btnPrimary.OptionObject != null)
                {
                    _btnPrimary.OptionObject.SetActive(true);
                    UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(_btnPrimary.OptionObject);
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: primary selection failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Hides the error page and drops the pending callback.
        /// </summary>
        public static void Hide()
        {
            // The generation counters and _returnTo are untouched, so a later Fire for this Show
            // still navigates but calls no callback.
            _callback = null;
            if (_menu != null && _menu.MenuObject != null)
                SetLocationActive(_menu, false);
        }

        // ============================================================
        // Navigation & selection helpers
        // ============================================================

        private static bool NavigateTo(GameMenu target)
        {
            // Navigation runs through the game's own transition: the hidden navigator's
            // MenuNextLocation is configured and clicked. A destroyed navigator is rebuilt and
            // parked first.
            if (target == null || target.MenuObject == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: NavigateTo null target.");
                return false;
            }

            if (_navigator == null || _navigator.OptionObject == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigator missing; rebuilding.");
                _navigator = BuildNavigator(_menu);
                ParkOffscreen(_navigator);
            }

            if (_navigator == null || _navigator.OptionObject == null)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigator still missing; cannot navigate.");
                return false;
            }

            try
            {
                MenuNextLocation mnl = _navigator.OptionObject.GetComponent<MenuNextLocation>();
                if (mnl == null)
                {
                    DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigator has no MenuNextLocation.");
                    return false;
                }

                // The game's Menu is looked up on the object tagged "World". Without it the
                // navigator cannot be set up, and false is returned.
                GameObject worldObj = GameObject.FindWithTag("World");
                global::Menu worldMenu = worldObj == null ? null : worldObj.GetComponent<global::Menu>();
                if (worldMenu == null)
                {
                    DiagnosticLog.Warning("MultiplayerErrorWindowMenu: cannot find the active game Menu for navigation.");
                    return false;
                }

                // Focus goes to the destination's first usable button, or to the navigator itself
                // when none is found.
                GameObject focusTarget = FindFocusTarget(target) ?? _navigator.OptionObject;

                // Both fields are written by name, and each write reports success. If either write
                // fails, nothing is clicked.
                bool menuWritten = MiSideMultiplayer.API.SysaRel.Fields.WriteRef(mnl, "menu", worldMenu);
                bool changeCaseWritten = MiSideMultiplayer.API.SysaRel.Fields.WriteRef(mnl, "changeCase", focusTarget);
                if (!menuWritten || !changeCaseWritten)
                {
                    DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigator initialization failed (menu=" + menuWritten + ", changeCase=" + changeCaseWritten + ").");
                    return false;
                }
                DiagnosticLog.Info("MultiplayerErrorWindowMenu: navigating to '" + target.MenuObject.name + "'.");
                // Returns true once Click() returns without throwing. Callers check separately,
                // through IsLocationActive, whether the location actually opened.
                mnl.nextLocation = target.MenuObject;
                mnl.enabled = true;
                mnl.Click();
                DiagnosticLog.Info("MultiplayerErrorWindowMenu: Click() returned.");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: navigation failed: " + ex);
                return false;
            }
        }

        private static GameMenu ResolveReturnTarget(GameMenu requested)
        {
            // Lookup order: the requested page if its object is live, then "Location Multiplayer
            // Home", "Location Multiplayer" and "Location Mode Select". If none is found,
            // ModeSelectMenu.Build runs and the three names are tried once more. A lookup that
            // throws counts as a missing page. Returns null when the manager is absent or nothing
            // is found.
            if (requested != null && requested.MenuObject != null)
                return requested;

            if (MenuManager.Instance == null)
                return null;

            GameMenu fallback = null;
            try { fallback = MenuManager.Instance.Find("Location Multiplayer Home"); } catch { }
            if (fallback != null && fallback.MenuObject != null)
                return fallback;

            try { fallback = MenuManager.Instance.Find("Location Multiplayer"); } catch { }
            if (fallback != null && fallback.MenuObject != null)
                return fallback;

            try { fallback = MenuManager.Instance.Find("Location Mode Select"); } catch { }
            if (fallback != null && fallback.MenuObject != null)
                return fallback;

            // If the multiplayer pages are missing, rebuild the menu chain
            // and look again.
            try { ModeSelectMenu.Build(); }
            catch (Exception ex) { DiagnosticLog.Warning("MultiplayerErrorWindowMenu: rebuilding the menu chain failed: " + ex.Message); }

            try { fallback = MenuManager.Instance.Find("Location Multiplayer Home"); } catch { }
            if (fallback != null && fallback.MenuObject != null)
                return fallback;

            try { fallback = MenuManager.Instance.Find("Location Multiplayer"); } catch { }
            if (fallback != null && fallback.MenuObject != null)
                return fallback;

            try { fallback = MenuManager.Instance.Find("Location Mode Select"); } catch { }
            return fallback != null && fallback.MenuObject != null ? fallback : null;
        }

        private static GameMenu ResolveFirstMenuLocation()
        {
            try
            {
                // Wraps the world Menu's firstLocation in a new GameMenu only when that object has
                // a MenuLocation. Otherwise, or on an exception, "Location Menu" is looked up.
                GameObject worldObj = GameObject.FindWithTag("World");
                global::Menu worldMenu = worldObj == null ? null : worldObj.GetComponent<global::Menu>();
                GameObject first = worldMenu == null ? null : worldMenu.firstLocation;
                if (first != null && first.GetComponent<MenuLocation>() != null)
                    return new GameMenu(first);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: first-location fallback failed: " + ex.Message);
            }

            // Last-resort non-null target so the modal can close.
            try
            {
                GameMenu fallback = MenuManager.Instance != null ? MenuManager.Instance.Find("Location Menu") : null;
                return fallback != null && fallback.MenuObject != null ? fallback : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool ForceNavigateTo(GameMenu target)
        {
            // Calls the game Menu's OpenNextLocation directly, without the navigator, then tries
            // to move the mouse-menu focus to the destination's first usable button. A focus
            // failure is logged but does not change the return value, which is the destination's
            // active state after the call.
            if (target == null || target.MenuObject == null)
                return false;

            try
            {
                GameObject worldObj = GameObject.FindWithTag("World");
                global::Menu worldMenu = worldObj == null ? null : worldObj.GetComponent<global::Menu>();
                if (worldMenu == null)
                    return false;

                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: forcing navigation to '" + target.MenuObject.name + "'.");
                worldMenu.OpenNextLocation(target.MenuObject);

                GameObject focusTarget = FindFocusTarget(target);
                try
                {
                    ButtonMouseMenu focusController = worldMenu.GetComponent<ButtonMouseMenu>();
                    // ChangeCase is given only an object that has a ButtonMouseClick.
                    if (focusController != null && focusTarget != null && focusTarget.GetComponent<ButtonMouseClick>() != null)
                        focusController.ChangeCase(focusTarget);
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("MultiplayerErrorWindowMenu: fallback focus assignment failed: " + ex.Message);
                }

                return IsLocationActive(target);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: direct game-menu navigation failed: " + ex.Message);
                return false;
            }
        }

        private static GameObject FindFocusTarget(GameMenu target)
        {
            if (target == null || target.MenuObject == null)
                return null;

            // For the error page itself, the primary button is chosen when active. Otherwise the
            // first active option with a ButtonMouseClick is returned, in MenuOptions order, or
            // null when there is none.
            if (ReferenceEquals(target, _menu))
            {
                if (_btnPrimary != null && _btnPrimary.OptionObject != null && _btnPrimary.OptionObject.activeSelf)
                    return _btnPrimary.OptionObject;
            }

            try
            {
                var options = target.MenuOptions;
                foreach (MenuOption option in options)
                {
                    if (option == null || option.OptionObject == null)
                        continue;

                    if (option.OptionObject.activeSelf && option.OptionObject.GetComponent<ButtonMouseClick>() != null)
                        return option.OptionObject;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: destination focus lookup failed: " + ex.Message);
            }

            return null;
        }

        private static void ApplyButtons(ErrorWindowButtons which)
        {
            // Each case sets the primary result, shows or hides each button and relabels it. A
            // value outside the three cases changes no button or result and only re-runs
            // positioning, so the previous layout and primary result stay.
            switch (which)
            {
                case ErrorWindowButtons.OK:
                    _primaryResult = ErrorWindowResult.OK;
                    SetVisible(_btnPrimary,   true,  "OK");
                    SetVisible(_btnSecondary, false, "NO");
                    SetVisible(_btnTertiary,  false, "CANCEL");
                    break;
                case ErrorWindowButtons.YesNo:
                    _primaryResult = ErrorWindowResult.Yes;
                    SetVisible(_btnPrimary,   true,  "YES");
                    SetVisible(_btnSecondary, true,  "NO");
                    SetVisible(_btnTertiary,  false, "CANCEL");
                    break;
                case ErrorWindowButtons.YesNoCancel:
                    _primaryResult = ErrorWindowResult.Yes;
                    SetVisible(_btnPrimary,   true,  "YES");
                    SetVisible(_btnSecondary, true,  "NO");
                    SetVisible(_btnTertiary,  true,  "CANCEL");
                    break;
            }

            PositionButtons();
        }

        private static void SetVisible(MenuOption opt, bool visible, string label)
        {
            if (opt == null || opt.OptionObject == null) return;
            // The object, its ButtonMouseClick and its Unity Button are all switched together with
            // visible. Errors while toggling components or relabelling are ignored.
            opt.OptionObject.SetActive(visible);
            try
            {
                ButtonMouseClick clickButton = opt.OptionObject.GetComponent<ButtonMouseClick>();
                if (clickButton != null)
                    clickButton.ActivationInteractive(visible);
            }
            catch { }

            try
            {
                Button button = opt.OptionObject.GetComponent<Button>();
                if (button == null)
                    button = opt.OptionObject.GetComponentInChildren<Button>(true);

                if (button != null)
                {
                    button.enabled = visible;
                    button.interactable = visible;
                }
            }
            catch { /* legacy fallback only */ }

            try { opt.Text = label; }
            catch { }
        }

        private static void Fire(ErrorWindowResult result)
        {
            // Only the first result of each Show gets past this check. Later calls, from the
            // second click path or from Tick, return here.
            if (_firedGeneration == _showGeneration)
                return;

            _firedGeneration = _showGeneration;
            DiagnosticLog.Info("MultiplayerErrorWindowMenu: Fire result=" + result + ".");

            // The callback and return page are taken and cleared before navigating and before the
            // callback runs, so a Show started inside the callback keeps its new state.
            Action<ErrorWindowResult> cb = _callback;
            GameMenu destination = _returnTo;
            _callback = null;
            _returnTo = null;

            // Same order as in Show: the navigator first, then direct OpenNextLocation, then plain
            // activation. Whichever succeeds, the modal is deactivated afterwards.
            bool navigated = destination != null && NavigateTo(destination);
            if (destination != null)
            {
                if (!navigated || !IsLocationActive(destination))
                {
                    // Fall back to opening the destination directly through
                    // the game's Menu, or activating it.
                    if (!ForceNavigateTo(destination))
                        SetLocationActive(destination, true);
                }

                // Ensure the modal does not remain on top after the jump.
                if (_menu != null && _menu.MenuObject != null)
                    SetLocationActive(_menu, false);
            }
            else if (destination == null)
            {
                // With no return page, the modal is simply hidden.
                Hide();
            }

            if (cb != null)
            {
                // Exceptions thrown by the callback are logged and not rethrown.
                try { cb(result); }
                catch (Exception ex) { DiagnosticLog.Warning("MultiplayerErrorWindowMenu: callback threw: " + ex.Message); }
            }
        }

        private static bool IsLocationActive(GameMenu menu)
        {
            // Prefers the MenuLocation's "active" field, read by name. activeInHierarchy is used
            // only when there is no MenuLocation or the read throws.
            if (menu == null || menu.MenuObject == null)
                return false;

            try
            {
                MenuLocation location = menu.MenuObject.GetComponent<MenuLocation>();
                if (location != null)
                    return MiSideMultiplayer.API.SysaRel.Fields.ReadBool(location, "active", false);
            }
            catch { /* field lookup is best-effort */ }

            return menu.MenuObject.activeInHierarchy;
        }

        private static void SetLocationActive(GameMenu menu, bool active)
        {
            // Uses MenuLocation.Active and returns when that component exists. Plain SetActive
            // runs only when there is no MenuLocation or the call threw.
            if (menu == null || menu.MenuObject == null)
                return;

            try
            {
                MenuLocation location = menu.MenuObject.GetComponent<MenuLocation>();
                if (location != null)
                {
                    location.Active(active);
                    return;
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerErrorWindowMenu: MenuLocation.Active fallback failed: " + ex.Message);
            }

            try { menu.MenuObject.SetActive(active); }
            catch (Exception ex) { DiagnosticLog.Warning("MultiplayerErrorWindowMenu: GameObject activation fallback failed: " + ex.Message); }
        }
    }
}
