/*
 * Builds the host-only scene picker page and turns a click on one of its rows into a scene choice
 * for the current session. Build reuses a page already registered under PageName; otherwise it
 * creates the page and clones the engine's scroll view into it. It then finds that clone's Content
 * rect, hides the rows it came with, adds one button per Scenes entry in a manually laid-out
 * column, and adds BACK. If any step of the scroll view setup fails, the rows are left where the
 * factory places them. A click passes the entry's internal name to the session only when the local
 * player is host. GetDisplayName and GetInternalName translate between the two names of an entry.
 */
using System;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Lobby;
using MiSideMultiplayer.Runtime.Menu.Patches;
using MiSideMultiplayer.Runtime.Menu.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.Runtime.Menu
{
    /// <summary>
    /// "Location Multiplayer Scene Picker" sub-menu: host-only scene
    /// chooser reached from the lobby menu.
    ///
    /// The list is built inside a clone of the engine's "Scroll View"
    /// from the Author's Locations page. The clone is parented to the
    /// menu root with center-top anchoring, paired with a
    /// CanvasGroupFader and registered with MenuLocationActiveFadePatch.
    /// All scene rows are added as children of the clone's Content
    /// RectTransform.
    /// </summary>
    internal static class MultiplayerScenePickerMenu
    {
        /// <summary>
        /// Used both as the page object's name and as the key for MenuManager.Find, so a second
        /// Build call finds and returns the page made by the first.
        /// </summary>
        public const string PageName = "Location Multiplayer Scene Picker";
        public const string PageTitle = "SELECT SCENE";

        /// <summary>
        /// Returned by GetInternalName for null or empty input; it matches the first entry of
        /// Scenes.
        /// </summary>
        public const string DefaultSceneInternal = "Scene 1 - RealRoom";
        /// <summary>
        /// Returned by GetDisplayName for null or empty input; it is the display name of that same
        /// first entry.
        /// </summary>
        public const string DefaultSceneDisplay  = "PROLOGUE";

        /// <summary>
        /// Scene entry: the internal name is the scene name handed to the
        /// session, the display name is the label shown on the button.
        /// </summary>
        public struct SceneEntry
        {
            /// <summary>
            /// Passed to SessionController.SelectScene when the row is clicked and matched exactly,
            /// case included, by GetDisplayName.
            /// </summary>
            public readonly string InternalName;
            /// <summary>
            /// Used as the button label and matched exactly by GetInternalName.
            /// </summary>
            public readonly string DisplayName;
            public SceneEntry(string internalName, string displayName)
            {
                InternalName = internalName;
                DisplayName = displayName;
            }
        }

        /// <summary>
        /// Scenes the host can choose from.
        /// </summary>
        public static readonly SceneEntry[] Scenes = new SceneEntry[]
        {
            new SceneEntry("Scene 1 - RealRoom",       "PROLOGUE"),
            new SceneEntry("Scene 2 - InGame",         "I'M INSIDE A GAME?"),
            new SceneEntry("Scene 3 - WeTogether",     "TOGETHER AT LAST"),
            new SceneEntry("Scene 4 - StartSecret",    "THINGS GET WEIRD"),
            new SceneEntry("Scene 6 - BasementFirst",  "THE BASEMENT"),
            new SceneEntry("Scene 7 - Backrooms",      "BEYOND THE WORLD"),
            new SceneEntry("Scene 8 - ReRooms",        "THE LOOP"),
            new SceneEntry("Scene 9 - ChibiMita",      "CHIBI MITA"),
            new SceneEntry("Scene 11 - Backrooms",     "DUMMIES AND FORGOTTEN PUZZLES"),
            new SceneEntry("Scene 17 - Dreamer",       "SHE JUST WANTS TO SLEEP"),
            new SceneEntry("Scene 18 - 2D",            "NOVELS"),
            new SceneEntry("Scene 19 - Glasses",       "READING BOOKS, DESTROYING GLITCHES"),
            new SceneEntry("Scene 20 - FightMita",     "RUN AND HIDE!"),
            new SceneEntry("Scene 12 - Freak",         "OLD VERSION"),
            new SceneEntry("Scene 14 - MobilePlayer",  "BEING CANDID"),
            new SceneEntry("Scene 15 - BasementAndDeath", "REBOOT"),
        };

        /// <summary>
        /// Geometry of the cloned scroll view:
        ///   anchoredPosition: (0, -250)
        ///   size: 700 × 550
        /// </summary>
        private const string SourceScrollViewPath = "MenuGame/Canvas/Location Author/Scroll View";

        /// <summary>
        /// The clone is anchored and pivoted at the top centre of the menu root, so this moves its
        /// top edge 250 units below the menu's top.
        /// </summary>
        private const float ScrollViewYOffset = -250f;
        private const float ScrollViewWidth  = 700f;
        private const float ScrollViewHeight = 550f;
        /// <summary>
        /// Height of each scene row; ComputeContentHeight and ComputeRowY both use it, so changing
        /// it keeps the Content size and the row positions in step.
        /// </summary>
        private const float RowHeight        = 55f;
        /// <summary>
        /// Inset applied on both the left and right of every row, so a row is 20 units narrower
        /// than Content.
        /// </summary>
        private const float ContentSidePadding = 10f;

        // Vertical padding around the Content area (menu-local units).
        private const float TopPadding       = 40f;
        private const float BottomPadding    = 40f;
        /// <summary>
        /// Gap between one row's bottom edge and the next row's top edge.
        /// </summary>
        private const float BetweenButtonPadding = 25f;

        // BACK button anchored Y position.
        private const float BackY = -120f;
        private const float FadeDuration = 0.25f;

        /// <summary>
        /// Null until a Build call succeeds; it also points at a reused page when Build finds one
        /// already registered.
        /// </summary>
        public static GameMenu Menu => _menu;

        private static GameMenu _menu;
        /// <summary>
        /// Saved by Build before the page lookup; new scene rows and the BACK option use it as
        /// their next location.
        /// </summary>
        private static GameMenu _lobbyMenu;

        /// <summary>
        /// Returns null only when MenuManager is missing or the factory fails. When the scroll view
        /// cannot be prepared, the page is still built, with plain buttons.
        /// </summary>
        public static GameMenu Build(GameMenu lobbyMenu)
        {
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MultiplayerScenePickerMenu: MenuManager not initialized.");
                return null;
            }
            _lobbyMenu = lobbyMenu;

            // An existing page is returned as it is, so rows, the fader and BACK are never added
            // to the same page a second time.
            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing != null) { _menu = existing; return existing; }

            _menu = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (_menu == null)
            {
                DiagnosticLog.Warning("MultiplayerScenePickerMenu: MenuFactory.Build returned null.");
                return null;
            }

            // Build the scroll view by cloning the engine's existing one.
            RectTransform content = null;
            try
            {
                // The menu root is the parent for the cloned scroll view; without it the rows fall
                // back to plain buttons.
                RectTransform menuRoot = _menu.MenuObject.GetComponent<RectTransform>();
                if (menuRoot == null)
                {
                    DiagnosticLog.Warning("MultiplayerScenePickerMenu: menu has no RectTransform.");
                }
                else
                {
                    RectTransform clone = CloneScrollViewInto(menuRoot);
                    if (clone != null)
                    {
                        // AttachFader catches and logs its own errors, so a fader failure still
                        // lets the Content lookup below run.
                        AttachFader(clone.gameObject, _menu.MenuObject);
                        content = FindContentInClone(clone);
                    }
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("MultiplayerScenePickerMenu: scroll view setup threw: " + e);
            }

            // Content stays null if the source scroll view was not found, if no Content rect was
            // located, or if setup threw.
            if (content == null)
            {
                // Fallback: add rows directly to _menu.MenuObject.
                // Some may be off-screen below the parent panel.
                DiagnosticLog.Warning("MultiplayerScenePickerMenu: no Content under scroll view; falling back to plain menu buttons (some may be off-screen).");
                // With null content, AddSceneButton skips reparenting, so each button stays where
                // MenuOptionFactory placed it under the page.
                for (int i = 0; i < Scenes.Length; i++)
                    AddSceneButton(Scenes[i], null, i);
            }
            else
            {
                // Hide the clone's own rows so they don't cover the
                // scene buttons.
                HideVanillaChildren(content);

                // Spawn scene rows + resize Content to fit.
                for (int i = 0; i < Scenes.Length; i++)
                    AddSceneButton(Scenes[i], content, i);

                // With the 16 entries: 40 + 16×55 + 15×25 + 40 = 1335 units, enough for the last
                // row to end 40 units above the bottom of Content.
                float neededHeight = ComputeContentHeight(Scenes.Length);
                // Only the height changes; the width the clone had is kept.
                content.sizeDelta = new Vector2(content.sizeDelta.x, neededHeight);
                // Force the layout to rebuild after the size change.
                try
                {
                    // Any error from these refresh calls is ignored, since the size and positions
                    // have already been set.
                    Canvas.ForceUpdateCanvases();
                }
                catch { }
                try
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(content);
                }
                catch { }
                DiagnosticLog.Info(
                    $"MultiplayerScenePickerMenu: content height set to {neededHeight:F1} (rows={Scenes.Length}, top={TopPadding}, bottom={BottomPadding}, between={BetweenButtonPadding}).");
            }

            // BACK option at the fixed anchored Y position.
            if (_lobbyMenu != null)
            {
                try
                {
                    // BACK is not moved into Content, so it stays outside the scrolling area at a
                    // fixed position on the page.
                    MenuOption back = new MenuOptionFactory()
                        .SetName("BACK")
                        .SetParent(_menu)
                        .SetNextLocation(_lobbyMenu)
                        .Build();
                    if (back != null && back.OptionObject != null)
                    {
                        RectTransform rt = back.OptionObject.GetComponent<RectTransform>();
                        if (rt != null)
                        {
                            Vector2 p = rt.anchoredPosition;
                            // Only Y is replaced; the X that the factory chose is kept.
                            p.y = BackY;
                            rt.anchoredPosition = p;
                        }
                    }
                    // Points the page's MenuLocation buttonBack field at this option. This runs
                    // only when the BACK option was actually built.
                    MenuLocation location = _menu.MenuObject.GetComponent<MenuLocation>();
                    if (location != null && back != null)
                        location.buttonBack = back.OptionObject;
                }
                catch (Exception e)
                {
                    DiagnosticLog.Warning(
                        "MultiplayerScenePickerMenu: BACK option failed: " +
                        e.Message);
                }
            }

            DiagnosticLog.Info(
                $"MultiplayerScenePickerMenu: built '{PageName}' with {Scenes.Length} scene(s).");
            return _menu;
        }

        /// <summary>
        /// Total content height for one vertical stack of rows:
        ///   TopPadding + N*RowHeight + (N-1)*BetweenButtonPadding + BottomPadding
        /// </summary>
        private static float ComputeContentHeight(int count)
        {
            // With no rows, Content is just the two paddings: 40 + 40 = 80.
            if (count <= 0) return TopPadding + BottomPadding;
            float betweenTotal = (count - 1) * BetweenButtonPadding;
            return TopPadding + count * RowHeight + betweenTotal + BottomPadding;
        }

        /// <summary>
        /// Anchored Y for the top edge of the i'th row, relative to the
        /// Content's top. Row 0 starts at -TopPadding; each next row is
        /// pushed down by RowHeight + BetweenButtonPadding.
        /// </summary>
        private static float ComputeRowY(int index)
        {
            // Row 0 is at -40, row 1 at -(40 + 80) = -120, and row 15 at -(40 + 15×80) = -1240.
            // Its bottom at -1295 plus the 40 bottom padding gives the 1335 height.
            return -(TopPadding + index * (RowHeight + BetweenButtonPadding));
        }

        /// <summary>
        /// Each row is built inside its own try, so one failing entry is logged and the others are
        /// still added. The entry is a by-value parameter, so each click handler keeps the entry of
        /// its own row.
        /// </summary>
        private static void AddSceneButton(SceneEntry entry, RectTransform content, int index)
        {
            try
            {
                MenuOption button = new MenuOptionFactory()
                    .SetName(entry.DisplayName)
                    .SetParent(_menu)
                    .SetNextLocation(_lobbyMenu != null ? _lobbyMenu : _menu)
                    .SetOnClick(() => OnSceneChosen(entry))
                    .Build();

                // Buttons are first parented to the page by the factory and then moved into
                // Content only when a Content rect exists.
                if (content != null && button != null && button.OptionObject != null)
                    ReparentIntoContent(button.OptionObject, content, index);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(
                    $"MultiplayerScenePickerMenu: button '{entry.DisplayName}' failed: {e.Message}");
            }
        }

        /// <summary>
        /// Places one button as a full-width row at its slot in the vertical stack. It assumes
        /// Content's top edge is the origin, which matches ComputeContentHeight.
        /// </summary>
        private static void ReparentIntoContent(GameObject optionObject, RectTransform content, int index)
        {
            if (optionObject == null || content == null) return;
            try
            {
                RectTransform rt = optionObject.GetComponent<RectTransform>();
                if (rt == null) return;

                // Reparent to Content. worldPositionStays=false so the
                // anchored coordinates we set below land at the right
                // place.
                rt.SetParent(content, false);

                // Horizontal: stretch across the Content's width.
                // Vertical: pivot at TOP of the row, anchoredPosition
                // counts down from Content's top.
                rt.anchorMin = new Vector2(0f, 1f);
                // Both anchors sit on Content's top edge and span its full width, so the row's
                // width follows Content minus the insets.
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot     = new Vector2(0.5f, 1f);
                // Equal 10-unit insets on each side keep the horizontal centre at 0, so setting
                // anchoredPosition.x to 0 below does not undo them.
                rt.offsetMin = new Vector2(ContentSidePadding, rt.offsetMin.y);
                rt.offsetMax = new Vector2(-ContentSidePadding, rt.offsetMax.y);
                // Set after the insets so that only the height is changed and the width they
                // produced is kept.
                rt.sizeDelta  = new Vector2(rt.sizeDelta.x, RowHeight);
                // Set last, because with the top pivot this Y is the row's top edge measured down
                // from Content's top.
                rt.anchoredPosition = new Vector2(0f, ComputeRowY(index));

                // Stretch every child except the "Text" label to fill
                // the reparented row.
                for (int i = 0; i < rt.childCount; i++)
                {
                    Transform child = rt.GetChild(i);
                    if (child == null) continue;
                    string childName = child.name;
                    // The label is left with its own anchors so its text placement is not
                    // stretched.
                    if (childName == "Text") continue;
                    // Gives null for a child that has only a plain Transform, and that child is
                    // skipped.
                    RectTransform childRt = child.TryCast<RectTransform>();
                    if (childRt == null) continue;
                    childRt.anchorMin = Vector2.zero;
                    childRt.anchorMax = Vector2.one;
                    childRt.offsetMin = Vector2.zero;
                    childRt.offsetMax = Vector2.zero;
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(
                    $"MultiplayerScenePickerMenu: reparent of '{optionObject.name}' failed: {e.Message}");
            }
        }

        /// <summary>
        /// Runs when a row is clicked. Nothing happens unless a session exists and the local player
        /// is its host.
        /// </summary>
        private static void OnSceneChosen(SceneEntry entry)
        {
            DiagnosticLog.Info(
                $"MultiplayerScenePickerMenu: host chose '{entry.InternalName}' ({entry.DisplayName}).");

            // The session is read at click time, not at build time, so a session started after the
            // page was built is still used.
            SessionController session = MultiplayerLobbyMenu.Session;
            if (session == null)
            {
                DiagnosticLog.Warning(
                    "MultiplayerScenePickerMenu: no active session; cannot set scene.");
                return;
            }
            // Only the host may select a scene.
            if (!session.IsLocalHost)
            {
                DiagnosticLog.Warning(
                    "MultiplayerScenePickerMenu: non-host attempted to select a scene.");
                return;
            }

            // Only the internal name is sent; the display name is used just for the label and the
            // log.
            session.SelectScene(entry.InternalName);
        }

        // ---------------------------------------------------------------
        //   HELPERS
        // ---------------------------------------------------------------

        /// <summary>
        /// Clone the engine's Scroll View under <paramref name="menuRoot"/>,
        /// anchor it center-top and return the cloned root RectTransform.
        /// </summary>
        private static RectTransform CloneScrollViewInto(RectTransform menuRoot)
        {
            // GameObject.Find only returns active objects, so this lookup fails, and Build falls
            // back to plain buttons, when the source page is not active at build time.
            GameObject source = GameObject.Find(SourceScrollViewPath);
            if (source == null)
            {
                DiagnosticLog.Warning(
                    $"MultiplayerScenePickerMenu: source '{SourceScrollViewPath}' not found.");
                return null;
            }

            // The clone is created directly under the menu root and keeps the source's local
            // values until the lines below overwrite its anchors, pivot, position and size.
            GameObject clonedGo = UnityEngine.Object.Instantiate(source, menuRoot);
            // Replaces the "(Clone)" suffix that Instantiate adds, so the name matches the source
            // again.
            clonedGo.name = "Scroll View";
            // Forced active in case the source was inactive; the fader attached later controls
            // whether it can be seen.
            clonedGo.SetActive(true);

            RectTransform clonedRoot =
                clonedGo.GetComponent<RectTransform>();
            if (clonedRoot != null)
            {
                clonedRoot.anchorMin        = new Vector2(0.5f, 1f);
                clonedRoot.anchorMax        = new Vector2(0.5f, 1f);
                clonedRoot.pivot            = new Vector2(0.5f, 1f);
                clonedRoot.anchoredPosition = new Vector2(0f, ScrollViewYOffset);
                // Sets the 700 × 550 viewing window. The Content inside it is resized separately
                // to 1335, so the list scrolls.
                clonedRoot.sizeDelta        = new Vector2(ScrollViewWidth, ScrollViewHeight);
            }

            DiagnosticLog.Info(
                $"MultiplayerScenePickerMenu: cloned '{SourceScrollViewPath}'.");
            return clonedRoot;
        }

        /// <summary>
        /// Attach a CanvasGroupFader to the cloned Scroll View and
        /// register it with MenuLocationActiveFadePatch.
        /// </summary>
        private static void AttachFader(GameObject scrollView, GameObject menuObject)
        {
            // Failures are logged and swallowed, so the scroll view stays usable, just without
            // fading.
            if (scrollView == null || menuObject == null) return;
            try
            {
                MenuLocation location = menuObject.GetComponent<MenuLocation>();
                if (location == null)
                {
                    DiagnosticLog.Warning(
                        "MultiplayerScenePickerMenu: menu has no MenuLocation.");
                    return;
                }

                // Reuses a CanvasGroup copied over with the clone, if one exists, instead of
                // adding a second one.
                CanvasGroup group = scrollView.GetComponent<CanvasGroup>();
                if (group == null)
                    group = scrollView.AddComponent<CanvasGroup>();

                CanvasGroupFader fader = scrollView.GetComponent<CanvasGroupFader>();
                if (fader == null)
                    fader = scrollView.AddComponent<CanvasGroupFader>();

                fader.FadeDuration = FadeDuration;
                // Starts at alpha 0, so the list stays invisible until the registered patch makes
                // it visible.
                fader.Initialize(group, startVisible: false);
                // Links the page's MenuLocation to this fader, so the patch can show and hide the
                // list with the page.
                MenuLocationActiveFadePatch.Register(location, fader);
                DiagnosticLog.Info(
                    "MultiplayerScenePickerMenu: attached CanvasGroupFader, registered with MenuLocationActiveFadePatch.");
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning(
                    $"MultiplayerScenePickerMenu: AttachFader failed: {e.Message}");
            }
        }

        /// <summary>
        /// Find the cloned Scroll View's scrollable Content rect.
        /// </summary>
        private static RectTransform FindContentInClone(Transform cloneRoot)
        {
            try
            {
                // Passing true includes inactive children; the first ScrollRect whose content is
                // set gives the result.
                ScrollRect[] scrolls = cloneRoot.GetComponentsInChildren<ScrollRect>(true);
                if (scrolls != null)
                {
                    for (int i = 0; i < scrolls.Length; i++)
                    {
                        ScrollRect s = scrolls[i];
                        if (s == null || s.content == null) continue;
                        return s.content;
                    }
                }
            }
            catch { }

            // Fallback when no usable ScrollRect is found: the first "Viewport" found depth-first,
            // then the first "Content" below it.
            Transform viewport = FindChildRecursive(cloneRoot, "Viewport");
            if (viewport != null)
            {
                Transform content = FindChildRecursive(viewport, "Content");
                if (content != null)
                {
                    RectTransform contentRt = content.TryCast<RectTransform>();
                    if (contentRt != null) return contentRt;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first in child order and returns the first match; null or empty name input returns
        /// null.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null || string.IsNullOrEmpty(name)) return null;
            int count = parent.childCount;
            for (int i = 0; i < count; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null) continue;
                if (child.name == name) return child;
                Transform found = FindChildRecursive(child, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Hide the cloned Scroll View's own rows. They are deactivated,
        /// not destroyed.
        /// </summary>
        private static void HideVanillaChildren(RectTransform content)
        {
            try
            {
                // Called before any scene row is added, so only the rows that came with the clone
                // are deactivated. Rows already inactive are left as they are.
                int count = content.childCount;
                for (int i = 0; i < count; i++)
                {
                    Transform child = content.GetChild(i);
                    if (child == null) continue;
                    if (child.gameObject.activeSelf)
                        child.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------
        //   PUBLIC LOOKUP HELPERS
        // ---------------------------------------------------------------

        /// <summary>
        /// Resolve a scene internal-name to its display alias. Returns
        /// the internal name itself if no match.
        /// </summary>
        public static string GetDisplayName(string internalName)
        {
            // For example, "Scene 8 - ReRooms" gives "THE LOOP", an unknown name comes back
            // unchanged, and null or empty gives "PROLOGUE".
            if (string.IsNullOrEmpty(internalName)) return DefaultSceneDisplay;
            for (int i = 0; i < Scenes.Length; i++)
                if (Scenes[i].InternalName == internalName) return Scenes[i].DisplayName;
            return internalName;
        }

        /// <summary>
        /// The reverse lookup: "THE LOOP" gives "Scene 8 - ReRooms", an unknown label comes back
        /// unchanged, and null or empty gives "Scene 1 - RealRoom".
        /// </summary>
        public static string GetInternalName(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return DefaultSceneInternal;
            for (int i = 0; i < Scenes.Length; i++)
                if (Scenes[i].DisplayName == displayName) return Scenes[i].InternalName;
            return displayName;
        }
    }
}
