/*
 * Turns an ordered list of credit entries into a column of UI objects under a caller-supplied
 * RectTransform. BuildSection first reads the parent's existing children through DetectStyle to
 * learn font sizes, colours and the divider line, then lets any non-empty CreditsStyle value
 * override them. It sums every entry's height and the gaps between neighbours to size one section
 * object. It then walks the same entries again with a downward cursor, handing each to PlaceEntry,
 * which creates text via PlaceText or a bar via PlaceDivider. Both passes must apply identical
 * spacing rules, or the children drift outside the section's rect.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace MiSideMultiplayer.API.Credits;

/// <summary>
/// Single credits entry. <see cref="Type"/> is the kind; <see cref="Text"/> is the line
/// content for Title/Header/Line; <see cref="Value"/> is the height for Space.
/// </summary>
public sealed class CreditEntry
{
    public CreditEntryType Type;
    public string Text = "";
    public float Value;

    public CreditEntry(CreditEntryType type, string text = "", float value = 0f)
    {
        Type = type;
        // A null text becomes an empty string, so later string use needs no null check.
        Text = text ?? "";
        Value = value;
    }

    public static CreditEntry Title(string text)    => new(CreditEntryType.Title,   text,   0f);
    public static CreditEntry Header(string text)   => new(CreditEntryType.Header,  text,   0f);
    public static CreditEntry Line(string text)     => new(CreditEntryType.Line,    text,   0f);
    public static CreditEntry Divider()             => new(CreditEntryType.Divider, "",     0f);
    /// <summary>
    /// Value serves as both the entry's height and its spacing to each neighbour in BuildSection.
    /// </summary>
    public static CreditEntry Space(float height)   => new(CreditEntryType.Space,   "",     height);
}

/// <summary>
/// Builds a "sub-Content" GameObject under any parent RectTransform and lays an
/// ordered list of <see cref="CreditEntry"/> items as UI Text/Image children.
/// </summary>
internal static class CreditsBuilder
{
    /// <summary>
    /// Build a credits section as a child of <paramref name="parent"/>.
    /// Caller is responsible for choosing where the section lands inside its own hierarchy.
    /// </summary>
    internal static RectTransform BuildSection(
        RectTransform parent,
        List<CreditEntry> entries,
        CreditsStyle style)
    {
        // Without a parent there is nowhere to attach the section, so nothing is built and the
        // caller gets null.
        if (parent == null) return null;
        // A null style or entry list falls back to defaults and an empty list; an empty list still
        // yields a 10-unit-high section.
        if (style == null) style = new CreditsStyle();
        if (entries == null) entries = new List<CreditEntry>();

        // Vanilla in the host parent gives us font + sizes + colours.
        DetectedStyle detected = DetectStyle(parent);

        Font font = GetGameFont();
        // Size priority is the explicit style value, then the size detected from the parent, then
        // a literal. With no text children DetectStyle already returns 64, 44 and 32, so the
        // literals are reached only if a detected size is zero or less.
        int titleSize   = style.TitleSize   > 0 ? style.TitleSize   : (detected.titleSize > 0 ? detected.titleSize : 64);
        int headerSize  = style.HeaderSize  > 0 ? style.HeaderSize  : (detected.headerSize > 0 ? detected.headerSize : 44);
        int bodySize    = style.BodySize    > 0 ? style.BodySize    : (detected.bodySize   > 0 ? detected.bodySize   : 32);

        Color titleColor  = ResolveColor(style.TitleColor,  detected.titleColor);
        Color headerColor = ResolveColor(style.HeaderColor, detected.headerColor);
        Color bodyColor   = ResolveColor(style.TextColor,   detected.bodyColor);
        // The gradient top defaults to the resolved title colour, so an unstyled title fades down
        // from its own colour.
        Color gradTop     = ResolveColor(style.GradientTop,   titleColor);
        // The default bottom tint scales the title colour channel by channel; white gives (0.55,
        // 0.65, 0.95) with alpha kept.
        Color gradBot     = ResolveColor(style.GradientBottom,
                                          new Color(titleColor.r * 0.55f, titleColor.g * 0.65f, titleColor.b * 0.95f, titleColor.a));
        // Empty config = use the colour of the parent's "Line" Image.
        Color lineColor   = ResolveColor(style.DividerColor, detected.lineColor);
        // Heights of 0.5 or less count as unset and take the detected divider height, which is 4
        // unless the parent has a 'Line' child taller than 0.5.
        float lineHeight  = style.DividerHeight > 0.5f ? style.DividerHeight : detected.lineHeight;
        // An empty or unparsable OutlineColor uses this fixed colour; outline sizes of 0.1 or less
        // become 3.
        Color outlineColor = ResolveColor(style.OutlineColor, new Color(0.596f, 0.141f, 0.345f, 1f));
        float outlineSize  = style.OutlineSize  > 0.1f ? style.OutlineSize  : 3f;

        float spacing = style.BaseSpacing;
        // A negative per-type spacing inherits BaseSpacing, except LineGap, which falls to zero;
        // CreditsStyle's -1 defaults land on these fallbacks.
        float titleGap   = style.TitleSpacing   >= 0 ? style.TitleSpacing   : spacing;
        float headerGap  = style.HeaderSpacing  >= 0 ? style.HeaderSpacing  : spacing;
        float dividerGap = style.DividerSpacing >= 0 ? style.DividerSpacing : spacing;
        float lineGap    = style.LineGap        >= 0 ? style.LineGap        : 0f;

        // The section height is computed upfront: each entry contributes its own height,
        // plus the spacing between entries.
        float totalHeight = 0f;
        // Gaps of 0.25 or less count as none, here and in the placement loop below.
        if (style.TopGap > 0.25f) totalHeight += style.TopGap;
        for (int i = 0; i < entries.Count; i++)
        {
            if (i > 0)
            {
                // The gap between neighbours is the larger of the two entries' spacings, not their
                // sum: Header then Line with BaseSpacing 20 gives max(20, 0) = 20. A Space of 50
                // between two Lines counts 50 before, 50 of height and 50 after, adding 150.
                float spacingBetween = Mathf.Max(GetEntrySpacing(entries[i - 1], titleGap, headerGap, dividerGap, lineGap),
                                                 GetEntrySpacing(entries[i],     titleGap, headerGap, dividerGap, lineGap));
                if (spacingBetween > 0.25f) totalHeight += spacingBetween;
            }
            totalHeight += EntryHeight(entries[i], titleSize, headerSize, bodySize, lineHeight);
        }
        if (style.BottomGap > 0.25f) totalHeight += style.BottomGap;
        // A floor of 10 keeps an empty or all-zero list from producing a zero-height rect.
        if (totalHeight < 10f) totalHeight = 10f;

        GameObject sectionGo = CreateUIGameObject("CreditsSection");
        // Matching the parent's layer makes the section render and cull the same way as its
        // parent.
        sectionGo.layer = parent.gameObject.layer;

        RectTransform sectionRt = sectionGo.GetComponent<RectTransform>();
        // Passing false keeps the local anchors and size set below instead of preserving a world
        // position.
        sectionRt.SetParent(parent, false);
        // Top-stretch anchors with a top pivot make the section span the parent's width and hang
        // down from its top edge by totalHeight.
        sectionRt.anchorMin = new Vector2(0f, 1f);
        sectionRt.anchorMax = new Vector2(1f, 1f);
        sectionRt.pivot     = new Vector2(0.5f, 1f);
        sectionRt.anchoredPosition = Vector2.zero;
        sectionRt.sizeDelta = new Vector2(0f, totalHeight);

        float topGap = style.TopGap > 0.25f ? style.TopGap : 0f;
        // The cursor starts at minus the top gap and only decreases, because children hang
        // downward from the section's top edge.
        float y = -topGap;
        for (int i = 0; i < entries.Count; i++)
        {
            if (i > 0)
            {
                float spacingBetween = Mathf.Max(GetEntrySpacing(entries[i - 1], titleGap, headerGap, dividerGap, lineGap),
                                                 GetEntrySpacing(entries[i],     titleGap, headerGap, dividerGap, lineGap));
                if (spacingBetween > 0.25f) y -= spacingBetween;
            }

            // Placement must use the same height and spacing rules as the sizing loop above.
            // Changing one loop alone makes entries overflow the section or leave empty space at
            // its bottom.
            float entryHeight = EntryHeight(entries[i], titleSize, headerSize, bodySize, lineHeight);
            PlaceEntry(sectionRt, entries[i], y, entryHeight, font,
                       titleSize, headerSize, bodySize,
                       titleColor, headerColor, bodyColor,
                       style.UseGradient, gradTop, gradBot,
                       style.UseOutline, style.OutlineLines,
                       outlineColor, outlineSize,
                       lineHeight, lineColor);

            // This moves the cursor past the entry's own height; the next iteration then subtracts
            // the gap between entries.
            y -= entryHeight;
        }

        // The log line reports the entry count, the computed height and the font name, or '<null>'
        // when no font was found.
        DiagnosticLog.Info("CreditsBuilder: section built with " + entries.Count
            + " entries, total height=" + totalHeight.ToString("F1")
            + ", font='" + (font != null ? font.name : "<null>") + "'.");
        return sectionRt;
    }

    // -- Helpers ----------------------------------------------------------

    private static float EntryHeight(CreditEntry e, int titleSize, int headerSize, int bodySize, float lineHeight)
    {
        // Text entries are as tall as their font size in units, dividers as the line height and
        // Space as its Value; any other type takes no room.
        return e.Type switch
        {
            CreditEntryType.Title   => titleSize,
            CreditEntryType.Header  => headerSize,
            CreditEntryType.Line    => bodySize,
            CreditEntryType.Divider => lineHeight,
            CreditEntryType.Space    => e.Value,
            _ => 0f
        };
    }

    private static float GetEntrySpacing(CreditEntry e, float titleSpacing, float headerSpacing, float dividerSpacing, float lineGap)
    {
        // Space returns its own Value here too, so it pushes its neighbours away as well as taking
        // height.
        return e.Type switch
        {
            CreditEntryType.Title   => titleSpacing,
            CreditEntryType.Header  => headerSpacing,
            CreditEntryType.Divider => dividerSpacing,
            CreditEntryType.Line    => lineGap,
            CreditEntryType.Space    => e.Value,
            _ => 0f
        };
    }

    private static void PlaceEntry(
        RectTransform parent, CreditEntry e, float y, float height,
        Font font, int titleSize, int headerSize, int bodySize,
        Color titleColor, Color headerColor, Color bodyColor,
        bool useGradient, Color gradTop, Color gradBottom,
        bool useOutline, bool outlineLines,
        Color outlineColor, float outlineSize,
        float lineHeight, Color lineColor)
    {
        switch (e.Type)
        {
            case CreditEntryType.Title:
                // Title passes false for outline whatever UseOutline says, and takes the gradient
                // only when UseGradient is set.
                PlaceText(parent, e.Text, y, height, titleSize, FontStyle.Bold,
                          titleColor, font, false, useGradient, gradTop, gradBottom, outlineColor, outlineSize);
                break;
            case CreditEntryType.Header:
                // Header is the column title — no gradient.
                PlaceText(parent, e.Text, y, height, headerSize, FontStyle.Bold,
                          headerColor, font, useOutline, false, gradTop, gradBottom, outlineColor, outlineSize);
                break;
            case CreditEntryType.Line:
                // Body lines are the column items. Outline only when OutlineLines is set.
                PlaceText(parent, e.Text, y, height, bodySize, FontStyle.Normal,
                          bodyColor, font, outlineLines && useOutline, false, gradTop, gradBottom, outlineColor, outlineSize);
                break;
            case CreditEntryType.Divider:
                PlaceDivider(parent, y, height, lineColor);
                break;
            case CreditEntryType.Space:
                // No game object needed; spacing is folded into the layout.
                break;
        }
    }

    private static void PlaceText(
        RectTransform parent, string text, float y, float height,
        int fontSize, FontStyle style, Color color, Font font,
        bool outline, bool gradient,
        Color gradTop, Color gradBottom,
        Color outlineColor, float outlineSize)
    {
        // Each text entry gets its own object stretched across the section's width, placed at the
        // cursor y and as tall as its font size.
        GameObject go = CreateUIGameObject("CreditsLine");
        go.layer = parent.gameObject.layer;

        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin        = new Vector2(0f, 1f);
        rt.anchorMax        = new Vector2(1f, 1f);
        rt.pivot            = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        rt.sizeDelta        = new Vector2(0f, height);

        Text t = go.AddComponent<Text>();
        t.font                  = font;
        t.text                  = text ?? "";
        t.fontSize              = fontSize;
        t.fontStyle             = style;
        t.color                 = color;
        // The text is centred and wraps horizontally. Extra rows from wrapping extend below the
        // rect, because BuildSection's layout counts only one font-size height per entry.
        t.alignment             = TextAnchor.UpperCenter;
        t.horizontalOverflow    = HorizontalWrapMode.Wrap;
        t.verticalOverflow      = VerticalWrapMode.Overflow;
        // Turning off raycasting keeps the credits from catching clicks meant for UI behind them.
        t.raycastTarget         = false;
        t.supportRichText       = true;

        if (gradient)
        {
            // A failed component add is swallowed, so the text still appears without the gradient
            // instead of aborting the whole section.
            try
            {
                var grad = go.AddComponent<CreditsGradient>();
                grad.topColor    = gradTop;
                grad.bottomColor = gradBottom;
            }
            catch { }
        }

        if (outline)
        {
            try
            {
                var otl = go.AddComponent<Outline>();
                otl.effectColor    = outlineColor;
                // The effect offset uses OutlineSize on both axes, positive on x and negative on
                // y.
                otl.effectDistance  = new Vector2(outlineSize, -outlineSize);
            }
            catch { }
        }
    }

    private static void PlaceDivider(RectTransform parent, float y, float height, Color color)
    {
        // A divider is an Image bar spanning the section width at the cursor, as tall as the
        // divider height and filled with the divider colour.
        GameObject go = CreateUIGameObject("CreditsDivider");
        go.layer = parent.gameObject.layer;

        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin        = new Vector2(0f, 1f);
        rt.anchorMax        = new Vector2(1f, 1f);
        rt.pivot            = new Vector2(0.5f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        rt.sizeDelta        = new Vector2(0f, height);

        Image img = go.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
    }

    /// <summary>
    /// Creates a GameObject that carries a RectTransform from the start.
    /// </summary>
    private static GameObject CreateUIGameObject(string name)
    {
        // Handing the type array to the GameObject constructor attaches the RectTransform at
        // creation, so callers can fetch it with GetComponent straight away.
        var il2cppTypes = new Il2CppReferenceArray<Il2CppSystem.Type>(1);
        il2cppTypes[0] = Il2CppType.Of<RectTransform>();
        return new GameObject(name, il2cppTypes);
    }

    private static Font GetGameFont()
    {
        // Fonts are tried in order: the game's font field, then Unity's built-in Arial, then an OS
        // Arial at size 32, else null; a step that throws falls through to the next.
        try { if (GlobalGame.fontUse != null) return GlobalGame.fontUse; } catch { }
        try
        {
            return Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        catch { }
        try { return Font.CreateDynamicFontFromOSFont("Arial", 32); } catch { }
        return null;
    }

    private static Color ResolveColor(string cfgVal, Color fallback)
    {
        // Blank and unparsable strings both silently yield the fallback; Unity's HTML colour
        // parser accepts forms such as '#RRGGBB'.
        if (string.IsNullOrWhiteSpace(cfgVal)) return fallback;
        return ColorUtility.TryParseHtmlString(cfgVal, out Color c) ? c : fallback;
    }

    // -- Style detection from the host parent's children -----------------
    internal sealed class DetectedStyle
    {
        /// <summary>
        /// A size of 0 means not found; DetectStyle replaces zeros before returning, except for a
        /// null parent, where every field keeps these defaults.
        /// </summary>
        public int titleSize;
        public int headerSize;
        public int bodySize;
        public Color titleColor = Color.white;
        public Color headerColor = Color.white;
        public Color bodyColor = Color.white;
        /// <summary>
        /// These defaults, slightly translucent white and 4 units high, stay in place when no child
        /// named 'Line' carries an Image.
        /// </summary>
        public Color lineColor = new Color(1f, 1f, 1f, 0.8f);
        public float lineHeight = 4f;
    }

    internal static DetectedStyle DetectStyle(RectTransform content)
    {
        DetectedStyle detected = new();
        if (content == null) return detected;

        // max and tc track the largest font size among the text children and the colour of the
        // first child that reached it; they become the title style.
        int max = 0;
        Color tc = Color.white;

        // Track per-style frequency + colour so we can settle on the most-used body font
        // and the most-used outlined (header) font.
        var bodyHist = new Dictionary<int, int>();
        var headerHist = new Dictionary<int, int>();
        var bodyColorByStyle = new Dictionary<int, Color>();
        var headerColorByStyle = new Dictionary<int, Color>();

        try
        {
            // The scan covers direct children only, so texts nested deeper are not seen.
            for (int i = 0; i < content.childCount; i++)
            {
                Transform child = content.GetChild(i);
                if (child == null) continue;

                Text text = null;
                Image img = null;
                bool isOutlined = false;
                foreach (Component comp in child.GetComponents<Component>())
                {
                    if (comp == null) continue;
                    // Only the first Text and the first Image on a child are kept.
                    if (text == null)
                    {
                        var t = comp.TryCast<Text>();
                        if (t != null) text = t;
                    }
                    if (img == null)
                    {
                        var im = comp.TryCast<Image>();
                        if (im != null) img = im;
                    }
                    // Any Shadow-derived effect, which includes Unity's Outline, marks the text as
                    // outlined and sends it to the header tally.
                    if (comp.TryCast<Shadow>() != null) isOutlined = true;
                }

                if (text != null)
                {
                    int fontSize = text.fontSize;
                    Color textColor = text.color;
                    if (fontSize > max) { max = fontSize; tc = textColor; }

                    if (isOutlined)
                    {
                        // Children are counted per font size, and the colour stored for a size is
                        // the last one seen with it.
                        headerHist[fontSize] = headerHist.ContainsKey(fontSize) ? headerHist[fontSize] + 1 : 1;
                        headerColorByStyle[fontSize] = textColor;
                    }
                    else
                    {
                        bodyHist[fontSize] = bodyHist.ContainsKey(fontSize) ? bodyHist[fontSize] + 1 : 1;
                        bodyColorByStyle[fontSize] = textColor;
                    }
                }
                else if (img != null)
                {
                    // The vanilla thin-line divider is named "Line". Match by name.
                    if (child.name == "Line")
                    {
                        // A child with text is never taken as the divider, and with several 'Line'
                        // children the last one wins.
                        detected.lineColor = img.color;
                        RectTransform rt = child.TryCast<RectTransform>();
                        // The height comes from the laid-out rect; a height of 0.5 or less keeps
                        // the default.
                        if (rt != null && rt.rect.height > 0.5f) detected.lineHeight = rt.rect.height;
                    }
                }
            }
        }
        catch { }

        // An exception mid-scan keeps whatever was tallied before it. The largest size becomes the
        // title even when that child was also counted as a header or body style.
        detected.titleSize = max;
        detected.titleColor = tc;

        // The most-used body style is the column item style. The most-used header style is the column header.
        int mostUsedBody = 0;
        foreach (var kv in bodyHist)
        {
            // The strict comparison means a tie keeps whichever size was enumerated first.
            if (kv.Value > mostUsedBody)
            {
                mostUsedBody = kv.Value;
                detected.bodySize = kv.Key;
                detected.bodyColor = bodyColorByStyle[kv.Key];
            }
        }
        int mostUsedHeader = 0;
        foreach (var kv in headerHist)
        {
            if (kv.Value > mostUsedHeader)
            {
                mostUsedHeader = kv.Value;
                detected.headerSize = kv.Key;
                detected.headerColor = headerColorByStyle[kv.Key];
            }
        }

        // The fallbacks chain from body size. If max is 30 from outlined text only, body becomes
        // max(16, 15) = 16 while the header keeps its tallied size. With no text at all, body is
        // 32, header 44 (44.8 truncated) and title 64.
        if (detected.bodySize == 0)   detected.bodySize   = max > 0 ? Mathf.Max(16, (int)(max * 0.5f)) : 32;
        if (detected.headerSize == 0) detected.headerSize = (int)(detected.bodySize * 1.4f);
        if (detected.titleSize == 0)  detected.titleSize  = (int)(detected.bodySize * 2f);

        return detected;
    }
}
