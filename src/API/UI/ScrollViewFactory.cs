using System;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.API.UI;

/// <summary>
/// Builds a scroll view inside a menu panel and returns its content RectTransform.
///
/// First asks MenuManager for a copy of the game's own scroll view. Falls back to a
/// from-scratch build if the template lookup fails for any reason.
/// </summary>
public static class ScrollViewFactory
{
    public const float DefaultViewportWidth = 700f;
    public const float DefaultViewportHeight = 500f;

    /// <summary>
    /// Returns the content RectTransform that callers fill with rows. The result is null when
    /// menuRoot is null.
    /// </summary>
    public static RectTransform? Build(RectTransform menuRoot, float width = DefaultViewportWidth, float height = DefaultViewportHeight, float yOffsetFromTop = -150f)
    {
        if (menuRoot == null) return null;

        // Path 1: clone the live game scroll view via MenuManager.CreateScrollViewFromTemplate.
        // Only available once MenuManager.Instance is set.
        GameObject? instance = TryBuildFromTemplate(menuRoot, width, height, yOffsetFromTop);
        if (instance != null)
        {
            RectTransform? content = FindContentUnderTemplate(instance);
            if (content != null)
            {
                DiagnosticLog.Info($"ScrollViewFactory: using cached template. content='{content.name}'.");
                return content;
            }

            // The unusable clone is destroyed so it does not sit beside the fallback scroll view.
            DiagnosticLog.Warning("ScrollViewFactory: template instantiated but content not found; destroying clone and falling back.");
            try { UnityEngine.Object.Destroy(instance); } catch { }
        }

        // Path 2: from-scratch fallback.
        return BuildFromScratch(menuRoot, width, height, yOffsetFromTop);
    }

    /// <summary>
    /// Asks MenuManager.CreateScrollViewFromTemplate for an instantiated copy of the game's
    /// scroll view, parents it under <paramref name="menuRoot"/>, and overrides position/size.
    /// </summary>
    private static GameObject? TryBuildFromTemplate(RectTransform menuRoot, float width, float height, float yOffsetFromTop)
    {
        MenuManager? mgr = MenuManager.Instance;
        if (mgr == null) return null;

        GameObject? clone = mgr.CreateScrollViewFromTemplate(menuRoot);
        if (clone == null) return null;

        // Layout errors are swallowed. The clone is then returned with the template's own
        // placement.
        try
        {
            // Center top, our size. The clone's localScale is left unchanged.
            RectTransform? rt = clone.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Anchored at top center with a top pivot. The default yOffsetFromTop of -150 puts
                // the top edge 150 units below the menu's top.
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 1f);
                rt.anchoredPosition = new Vector2(0f, yOffsetFromTop);
                rt.sizeDelta = new Vector2(width, height);
            }
        }
        catch { }

        return clone;
    }

    /// <summary>
    /// Walks Viewport's children to find the first one that carries a "MenuScrolac"
    /// component and returns its RectTransform, searching deeper if needed.
    ///
    /// The component is looked up with the (string) overload of GetComponent, which
    /// resolves the type by name.
    /// </summary>
    private static RectTransform? FindContentUnderTemplate(GameObject templateRoot)
    {
        if (templateRoot == null) return null;

        try
        {
            // Find matches only a direct child named "Viewport".
            Transform viewport = templateRoot.transform.Find("Viewport");
            if (viewport != null)
            {
                // Direct children are checked first, so a shallow match wins over a deeper one.
                for (int i = 0; i < viewport.childCount; i++)
                {
                    Transform child = viewport.GetChild(i);
                    if (child == null) continue;

                    if (child.GetComponent("MenuScrolac") != null)
                    {
                        RectTransform? rtDirect = child.GetComponent<RectTransform>();
                        if (rtDirect != null) return rtDirect;
                    }
                }

                // Otherwise search deeper under Viewport.
                RectTransform? rt = FindDescendantWithComponent<RectTransform>(viewport, "MenuScrolac");
                if (rt != null) return rt;
            }

            // Fallback: whole-hierarchy search for any MenuScrolac holder.
            RectTransform? rt2 = FindDescendantWithComponent<RectTransform>(templateRoot.transform, "MenuScrolac");
            if (rt2 != null) return rt2;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning($"ScrollViewFactory: FindContentUnderTemplate failed: {ex.Message}");
        }

        return null;
    }

    /// <summary>
    /// Depth-first via a stack. Children are pushed in order, so later siblings are visited first.
    /// A node with the named component but no T is skipped.
    /// </summary>
    private static T? FindDescendantWithComponent<T>(Transform root, string componentTypeName) where T : Component
    {
        if (root == null || string.IsNullOrEmpty(componentTypeName)) return null;

        var stack = new System.Collections.Generic.Stack<Transform>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            Transform node = stack.Pop();
            if (node == null) continue;

            if (node.GetComponent(componentTypeName) != null)
            {
                T? typed = node.GetComponent<T>();
                if (typed != null) return typed;
            }

            for (int i = 0; i < node.childCount; i++)
            {
                Transform c = node.GetChild(i);
                if (c != null) stack.Push(c);
            }
        }

        return null;
    }

    /// <summary>
    /// Last-resort path: synthesizes ScrollRect + Viewport + Image + Mask + Content +
    /// VerticalLayoutGroup + ContentSizeFitter directly. Used only if the template lookup
    /// fails (e.g. MenuManager.Instance not yet set).
    /// </summary>
    private static RectTransform? BuildFromScratch(RectTransform menuRoot, float width, float height, float yOffsetFromTop)
    {
        DiagnosticLog.Info("ScrollViewFactory: template unavailable, building from scratch.");

        // The RectTransform is given at creation through Il2CppType.Of, so GetComponent returns it
        // directly.
        var go = new GameObject("Scroll View", new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(menuRoot, worldPositionStays: false);
        rt.anchorMin = new Vector2(0.5f, 1f);
        rt.anchorMax = new Vector2(0.5f, 1f);
        rt.pivot = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, yOffsetFromTop);
        rt.sizeDelta = new Vector2(width, height);

        var scrollRect = go.AddComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped stops the content at the viewport edges with no elastic overshoot.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 30f;

        var viewport = new GameObject("Viewport", new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
        var viewportRt = viewport.GetComponent<RectTransform>();
        viewportRt.SetParent(rt, worldPositionStays: false);
        // Zero offsets with full anchors make the viewport fill the scroll view exactly.
        viewportRt.anchorMin = Vector2.zero;
        viewportRt.anchorMax = Vector2.one;
        viewportRt.offsetMin = Vector2.zero;
        viewportRt.offsetMax = Vector2.zero;
        viewportRt.pivot = new Vector2(0f, 1f);

        var img = viewport.AddComponent<Image>();
        // Opaque so the panel reads as a solid background of its own.
        img.color = Color.white;
        // Raycasts on the image let drags over empty viewport space reach the ScrollRect.
        img.raycastTarget = true;

        // The Mask clips content to the Image on the same object, which it needs as its graphic.
        var mask = viewport.AddComponent<Mask>();
        mask.showMaskGraphic = false;

        var content = new GameObject("Content", new Il2CppSystem.Type[] { Il2CppType.Of<RectTransform>() });
        var contentRt = content.GetComponent<RectTransform>();
        contentRt.SetParent(viewportRt, worldPositionStays: false);
        // The content is pinned to the viewport top and stretched to its width. Height starts at 0
        // and is driven by the size fitter.
        contentRt.anchorMin = new Vector2(0f, 1f);
        contentRt.anchorMax = new Vector2(1f, 1f);
        contentRt.pivot = new Vector2(0.5f, 1f);
        contentRt.anchoredPosition = Vector2.zero;
        contentRt.sizeDelta = new Vector2(0f, 0f);

        var layout = content.AddComponent<VerticalLayoutGroup>();
        layout.childAlignment = TextAnchor.UpperCenter;
        // Children get the full content width minus padding, and their preferred height.
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.spacing = 0f;
        layout.padding = new RectOffset { left = 20, right = 20, top = 20, bottom = 40 };

        var sizeFitter = content.AddComponent<ContentSizeFitter>();
        // Width is left to the stretched anchors. Vertical PreferredSize grows the content with
        // its children, which sets the scroll range.
        sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // Both references are required for the ScrollRect to scroll and clip.
        scrollRect.viewport = viewportRt;
        scrollRect.content = contentRt;

        return contentRt;
    }
}
