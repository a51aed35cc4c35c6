namespace MiSideMultiplayer.API.Credits;

/// <summary>
/// Visual styling for a credits section. Every colour is a hex string like "#964161".
/// Leave any colour empty/null and the section reuses the source game's vanilla colours.
/// Numbers fall back to vanilla defaults; the section sizes to content automatically.
/// </summary>
public sealed class CreditsStyle
{
    // -- Typography ------------------------------------------------------
    /// <summary>Title font size in pt. 0 = detected from the parent, else 64.</summary>
    public int   TitleSize   = 0;
    /// <summary>Header font size in pt. 0 = detected from the parent, else 44.</summary>
    public int   HeaderSize  = 0;
    /// <summary>Body font size in pt. 0 = detected from the parent, else 32.</summary>
    public int   BodySize    = 0;
    /// <summary>Colour of TITLE text. Empty = vanilla.</summary>
    public string TitleColor  = "";
    /// <summary>Colour of HEADER text. Empty = vanilla.</summary>
    public string HeaderColor = "";
    /// <summary>Colour of body text lines. Empty = vanilla.</summary>
    public string TextColor   = "";

    // -- Gradient --------------------------------------------------------
    /// <summary>Apply a vertical gradient to the title text (top=light, bottom=darker).</summary>
    public bool   UseGradient     = true;
    /// <summary>Top of gradient. Default = the same as TitleColor.</summary>
    public string GradientTop     = "";
    /// <summary>Bottom of gradient. Default = a muted variant of TitleColor.</summary>
    public string GradientBottom  = "";

    // -- Dividers (vanilla "Line" image) ---------------------------------
    /// <summary>Colour of the divider line. Empty = inherited from the parent's "Line" Image.</summary>
    public string DividerColor  = "";
    /// <summary>Height of the divider line in pixels. 0 = inherit from the parent's "Line" Image (default 4).</summary>
    public float  DividerHeight = 0f;

    // -- Spacing / padding (in pixels) -----------------------------------
    /// <summary>Space above the first entry, before the section begins.</summary>
    public float TopGap    = 0f;
    /// <summary>Space below the last entry, after the section ends.</summary>
    public float BottomGap = 0f;

    // -- Spacing between tokens (in pixels) ------------------------------
    /// <summary>Spacing applied between any two adjacent tokens of any type unless overridden per type below.</summary>
    public float BaseSpacing    = 20f;
    /// <summary>Spacing below a Title token. -1 = inherit BaseSpacing.</summary>
    public float TitleSpacing   = -1f;
    /// <summary>Spacing below a Header token. -1 = inherit BaseSpacing.</summary>
    public float HeaderSpacing  = -1f;
    /// <summary>Spacing below a Divider (line) token. -1 = inherit BaseSpacing.</summary>
    public float DividerSpacing = -1f;
    /// <summary>Extra space between consecutive body lines. -1 = none.</summary>
    public float LineGap        = -1f;

    // -- Outline (for legibility against any parent background) ----------
    /// <summary>Apply an outline behind header text.</summary>
    public bool   UseOutline   = true;
    /// <summary>Colour of the outline.</summary>
    public string OutlineColor = "#982458";
    /// <summary>Outline thickness in pixels.</summary>
    public float  OutlineSize  = 3f;

    /// <summary>When true, body lines are outlined too. Off = outline only on Headers.</summary>
    public bool   OutlineLines = false;
}
