/*
 * Builds a credits page for the multiplayer menu, or returns the page already registered under the
 * same name. Build creates an empty page through MenuFactory and clones the game's own author
 * scroll view into it. It hides the rows that came with the clone and fills the clone's content
 * with credit entries drawn by CreditsBuilder. The section's height is then measured from its
 * children, so the scroll content can be resized to fit. A failure in any content step jumps past
 * the rest to the BACK step, so the page is still returned, with a BACK option whenever a back
 * target is given.
 */
using System;
using System.Collections.Generic;
using MiSideMultiplayer.API;
using MiSideMultiplayer.API.Credits;
using MiSideMultiplayer.API.Factories;
using MiSideMultiplayer.Runtime.Menu.Patches;
using MiSideMultiplayer.Runtime.Menu.UI;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes;

namespace MiSideMultiplayer.Runtime.Menu
{
    internal static class MultiplayerAuthorMenu
    {
        /// <summary>
        /// Used both to look up an existing page and to name a new one, so repeated Build calls
        /// hand back the same page.
        /// </summary>
        public const string PageName = "Location MPAuthor";
        public const string PageTitle = "CREDITS";

        // Source vanilla Scroll View path, used only as a clone template.
        private const string SourceScrollViewPath = "MenuGame/Canvas/Location Author/Scroll View";

        /// <summary>
        /// Added below the measured section height when sizing the scroll content; e.g. a measured
        /// section of 900 gives a content height of 940.
        /// </summary>
        private const float BottomPadding = 40f;
        /// <summary>
        /// Only the y of the BACK option's anchored position is replaced; the x set by the factory
        /// is kept.
        /// </summary>
        private const float BackY = -150f;

        // Top-anchored placement and size of the cloned scroll view.
        private const float ScrollViewYOffset = -220f;
        private const float ScrollViewWidth = 700f;
        private const float ScrollViewHeight = 530f;

        // Fade applied when navigation activates / deactivates this page.
        private const float FadeDuration = 0.25f;

        /// <summary>
        /// Returns null only when MenuManager is missing or the factory yields no page; otherwise
        /// the page comes back even if every content step failed. A null backTarget means no BACK
        /// option is added.
        /// </summary>
        public static GameMenu Build(GameMenu backTarget)
        {
            if (MenuManager.Instance == null)
            {
                DiagnosticLog.Warning("MultiplayerAuthorMenu: MenuManager not initialized.");
                return null;
            }

            // This early return means a second call clones no second scroll view and adds no
            // second BACK option.
            GameMenu existing = MenuManager.Instance.Find(PageName);
            if (existing != null) return existing;

            GameMenu page = new MenuFactory()
                .SetObjectName(PageName)
                .SetTitle(PageTitle)
                .Build();
            if (page == null)
            {
                DiagnosticLog.Warning("MultiplayerAuthorMenu: MenuFactory.Build returned null.");
                return null;
            }

            try
            {
                // With no RectTransform there is nothing to parent the clone to, so all content
                // steps are skipped.
                RectTransform menuRoot = page.MenuObject.GetComponent<RectTransform>();
                if (menuRoot == null)
                {
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: menu has no RectTransform.");
                    // Jumps here skip the remaining content steps but still reach the BACK step
                    // below.
                    goto BuildBackOption;
                }

                // Clone the vanilla Scroll View into the page's own hierarchy.
                // The source object itself is left untouched.
                RectTransform contentArea = CloneScrollViewInto(menuRoot);
                // Null here means the source scroll view was not found or the clone lacks a
                // RectTransform.
                if (contentArea == null)
                {
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: could not clone scroll view.");
                    goto BuildBackOption;
                }

                // Fade the page in/out on navigation. Attached BEFORE BACK is
                // built so BACK stays a sibling outside the faded scroll view.
                AttachFader(contentArea.gameObject, page.MenuObject);

                // The content rect must be found after cloning, because the credits section has to
                // be parented inside the clone, not the source.
                RectTransform content = FindContentInClone(contentArea);
                if (content == null)
                {
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: clone has no Content.");
                    goto BuildBackOption;
                }

                // Runs before the section is built, so only the copied vanilla rows are
                // deactivated and the new section stays visible.
                HideVanillaChildren(content);

                List<CreditEntry> entries = BuildCreditsEntries();
                CreditsStyle style = BuildCreditsStyle();
                RectTransform section = CreditsBuilder.BuildSection(content, entries, style);
                if (section == null)
                {
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: CreditsBuilder.BuildSection returned null.");
                    goto BuildBackOption;
                }

                // The section and the content both get an explicit height, because the scroll
                // range comes from the content size. E.g. a section measured at 860 gives a
                // content height of 900.
                float sectionHeight = MeasureSectionHeight(section);
                float contentHeight = sectionHeight + BottomPadding;
                section.sizeDelta = new Vector2(section.sizeDelta.x, sectionHeight);
                content.sizeDelta = new Vector2(content.sizeDelta.x, contentHeight);

                // Forces the new sizes through the canvas and layout systems now rather than at
                // the next canvas update; each call is guarded so a failure still lets the log
                // line run.
                try { Canvas.ForceUpdateCanvases(); } catch { }
                try { LayoutRebuilder.ForceRebuildLayoutImmediate(content); } catch { }

                DiagnosticLog.Info(
                    "MultiplayerAuthorMenu: built '" + PageName + "' with " + entries.Count
                    + " entries, sectionHeight=" + sectionHeight.ToString("F1")
                    + ", contentHeight=" + contentHeight.ToString("F1") + ".");
            }
            catch (Exception ex)
            {
                // Catching here lets an exception in any content step fall through to the BACK
                // step instead of aborting Build.
                DiagnosticLog.Warning("MultiplayerAuthorMenu: build threw: " + ex);
            }

            // Reached after normal completion, after any goto above, and after the catch.
            BuildBackOption:
            if (backTarget != null)
            {
                try
                {
                    MenuOption backOption = new MenuOptionFactory()
                        .SetName("BACK")
                        .SetParent(page)
                        .SetNextLocation(backTarget)
                        .Build();

                    // Both the option and its object are checked, because the factory may return
                    // an option without a usable object.
                    if (backOption != null && backOption.OptionObject != null)
                    {
                        RectTransform backRt = backOption.OptionObject.GetComponent<RectTransform>();
                        if (backRt != null)
                        {
                            Vector2 bp = backRt.anchoredPosition;
                            bp.y = BackY;
                            backRt.anchoredPosition = bp;
                        }
                    }

                    // The BACK object is stored in the page's MenuLocation buttonBack field; this
                    // is skipped if either side is missing.
                    MenuLocation loc = page.MenuObject.GetComponent<MenuLocation>();
                    if (loc != null && backOption != null)
                        loc.buttonBack = backOption.OptionObject;
                }
                catch (Exception ex)
                {
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: BACK option failed: " + ex.Message);
                }
            }

            return page;
        }

        /// <summary>
        /// Reuses any CanvasGroup or fader already on the scroll view, so a repeat call adds no
        /// duplicate components.
        /// </summary>
        private static void AttachFader(GameObject scrollView, GameObject menuObject)
        {
            if (scrollView == null || menuObject == null) return;
            try
            {
                MenuLocation location = menuObject.GetComponent<MenuLocation>();
                if (location == null)
                {
                    // Without a MenuLocation the fader is never initialized or registered, so
                    // nothing drives its visibility.
                    DiagnosticLog.Warning("MultiplayerAuthorMenu: menu has no MenuLocation; fader will stay at alpha 0.");
                    return;
                }

                CanvasGroup group = scrollView.GetComponent<CanvasGroup>();
                if (group == null) group = scrollView.AddComponent<CanvasGroup>();

                CanvasGroupFader fader = scrollView.GetComponent<CanvasGroupFader>();
                if (fader == null) fader = scrollView.AddComponent<CanvasGroupFader>();
                fader.FadeDuration = FadeDuration;
                // Starts hidden (startVisible: false); visibility then follows the registration
                // with MenuLocationActiveFadePatch below.
                fader.Initialize(group, startVisible: false);

                // Registration ties the fader to this page's MenuLocation, so the fade follows
                // activation of that location.
                MenuLocationActiveFadePatch.Register(location, fader);
                DiagnosticLog.Info("MultiplayerAuthorMenu: attached CanvasGroupFader, registered with MenuLocationActiveFadePatch.");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("MultiplayerAuthorMenu: AttachFader failed: " + ex.Message);
            }
        }

        // -----------------------------------------------------------------
        // Scroll View clone
        // -----------------------------------------------------------------

        private static RectTransform CloneScrollViewInto(RectTransform menuRoot)
        {
            // GameObject.Find only returns active objects, so this yields null when the vanilla
            // author scroll view is inactive or not loaded.
            GameObject sourceRoot = GameObject.Find(SourceScrollViewPath);
            if (sourceRoot == null)
            {
                DiagnosticLog.Warning("MultiplayerAuthorMenu: source 'MenuGame/Canvas/Location Author/Scroll View' not found.");
                return null;
            }

            // Instantiating with menuRoot as parent places the copy under the new page and leaves
            // the source in place.
            GameObject clone = GameObject.Instantiate(sourceRoot, menuRoot);
            clone.name = "Scroll View";
            // Activates the clone itself, whatever active state was copied from the source.
            clone.SetActive(true);

            RectTransform cloneRt = clone.GetComponent<RectTransform>();
            if (cloneRt != null)
            {
                // Anchors and pivot at top centre mean y -220 puts the clone's top edge 220 units
                // below the top of menuRoot. Because both anchors coincide, sizeDelta becomes the
                // full 700 by 530 size.
                cloneRt.anchorMin = new Vector2(0.5f, 1f);
                cloneRt.anchorMax = new Vector2(0.5f, 1f);
                cloneRt.pivot = new Vector2(0.5f, 1f);
                cloneRt.anchoredPosition = new Vector2(0f, ScrollViewYOffset);
                cloneRt.sizeDelta = new Vector2(ScrollViewWidth, ScrollViewHeight);
            }

            DiagnosticLog.Info("MultiplayerAuthorMenu: cloned 'MenuGame/Canvas/Location Author/Scroll View'.");
            // Can be null if the clone has no RectTransform, which Build treats as a failed clone.
            return cloneRt;
        }

        private static RectTransform FindContentInClone(Transform cloneRoot)
        {
            // Fast path: ScrollRect.content on the clone is unambiguous.
            try
            {
                // Inactive children are included; the first ScrollRect with a non-null content
                // wins, and an exception falls through to the name search.
                ScrollRect[] scrollRects = cloneRoot.GetComponentsInChildren<ScrollRect>(true);
                if (scrollRects != null)
                {
                    for (int i = 0; i < scrollRects.Length; i++)
                    {
                        ScrollRect sr = scrollRects[i];
                        if (sr == null) continue;
                        if (sr.content == null) continue;
                        return sr.content;
                    }
                }
            }
            catch { }

            // Walk path fallback.
            Transform viewport = FindChildRecursive(cloneRoot, "Viewport");
            if (viewport != null)
            {
                Transform content = FindChildRecursive(viewport, "Content");
                if (content != null)
                {
                    // TryCast gives null when the found Transform is not a RectTransform, and then
                    // the method returns null.
                    RectTransform rt = content.TryCast<RectTransform>();
                    if (rt != null) return rt;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first, pre-order: a direct child is tested before its own subtree, and the first
        /// match in child order is returned. A null parent or an empty name yields null.
        /// </summary>
        private static Transform FindChildRecursive(Transform parent, string name)
        {
            if (parent == null || string.IsNullOrEmpty(name)) return null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == null) continue;
                if (child.name == name) return child;
                Transform deep = FindChildRecursive(child, name);
                if (deep != null) return deep;
            }
            return null;
        }

        private static void HideVanillaChildren(RectTransform content)
        {
            // Clone bakes in vanilla rows — hide them, our credits
            // cards replace the page contents.
            try
            {
                // Already inactive children are skipped, so only rows that were visible are turned
                // off.
                for (int i = 0; i < content.childCount; i++)
                {
                    Transform child = content.GetChild(i);
                    if (child == null) continue;
                    if (!child.gameObject.activeSelf) continue;
                    child.gameObject.SetActive(false);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns how far the children reach below the section's origin, taken as the smallest
        /// anchoredPosition.y plus rect.yMin over all child RectTransforms.
        /// </summary>
        private static float MeasureSectionHeight(RectTransform section)
        {
            if (section == null) return 0f;

            // Starts at 0, so children that lie wholly above the origin never lower it.
            float topEdge = 0f;
            try
            {
                for (int i = 0; i < section.childCount; i++)
                {
                    Transform child = section.GetChild(i);
                    if (child == null) continue;
                    RectTransform childRt = child.TryCast<RectTransform>();
                    if (childRt == null) continue;
                    // E.g. a child at y -800 whose rect has yMin -60 gives -860, and the method
                    // returns 860 if that is the lowest.
                    float top = childRt.anchoredPosition.y + childRt.rect.yMin;
                    if (top < topEdge) topEdge = top;
                }
            }
            catch { }

            float measured = Mathf.Abs(topEdge);
            // A result under 10, e.g. from no children or children at or above zero, falls back to
            // the section's own height.
            if (measured < 10f) measured = section.sizeDelta.y;
            return measured;
        }

        // -----------------------------------------------------------------
        // Credits content
        // -----------------------------------------------------------------

        private static List<CreditEntry> BuildCreditsEntries()
        {
            // List order is display order. Space values are gap heights and Divider adds a
            // separator line, both laid out by CreditsBuilder.
            return new List<CreditEntry>
            {
                CreditEntry.Title("MiSide Multiplayer"),
                CreditEntry.Line("A cooperative multiplayer mod"),
                CreditEntry.Space(30f),

                CreditEntry.Divider(),

                CreditEntry.Header("Lead Developer"),
                CreditEntry.Line("VELVEREL"),
                CreditEntry.Space(20f),

                CreditEntry.Header("Contributors"),
                CreditEntry.Line("SolteRio - Helped with some mod features."),
                CreditEntry.Space(10f),
                CreditEntry.Line("Pelvira - The MiSide Main Menu Piano Cover artist."),
                CreditEntry.Space(20f),

                CreditEntry.Header("Special Thanks"),
                CreditEntry.Line("The MiSide community"),
                CreditEntry.Space(10f),
                CreditEntry.Line("Lorin Vale and Pim Osko - AIHASTO"),
                CreditEntry.Space(10f),
                CreditEntry.Line("Everyone who tested the beta"),
                CreditEntry.Space(20f),

                CreditEntry.Header("Built With"),
                CreditEntry.Line("BepInEx 6 (IL2CPP)"),
                CreditEntry.Line("HarmonyX"),
                CreditEntry.Line("Unity Engine"),
                CreditEntry.Space(20f),

                CreditEntry.Divider(),

                CreditEntry.Line("Thank you for playing!")
            };
        }

        /// <summary>
        /// Sizes and hex colour strings are interpreted by CreditsBuilder; the gradient and outline
        /// apply only because both Use flags are set.
        /// </summary>
        private static CreditsStyle BuildCreditsStyle()
        {
            return new CreditsStyle
            {
                TitleSize = 72,
                HeaderSize = 36,
                BodySize = 28,
                UseGradient = true,
                GradientTop = "#FF66CC",
                GradientBottom = "#882299",
                OutlineColor = "#982458",
                OutlineSize = 3f,
                UseOutline = true
            };
        }
    }
}
