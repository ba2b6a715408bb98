using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace FMDbApp.Controls;

/// <summary>
/// Code-behind mirror of the design-token colours defined in
/// <c>Resources/Styles/Colors.xaml</c>. Use these where a colour has to be set from C#
/// (<see cref="GraphicsView"/> drawing, chart axes/grids, etc.). Each <see cref="Color"/> is
/// resolved from the matching app resource at startup, falling back to the spec hex so the
/// colour is still correct if a resource is missing or fails to parse.
/// </summary>
internal static class ThemeColors
{
    /// <summary>
    /// Every token below is resolved once, in declaration order, the first time ThemeColors is
    /// used. If that happens before Application.Current exists or its resources are loaded, every
    /// token keeps its fallback for the life of the process, and later changes to the resource
    /// dictionary are never picked up. The == true turns the null from a missing application into
    /// false. A resource stored under the key that is not a Color, such as a brush, is also ignored
    /// in favour of the fallback. An eight-digit fallback hex has alpha in its leading pair, so
    /// "#245D8CFF" has alpha 0x24, about 14%.
    /// </summary>
    private static Color Resolve(string key, string fallbackHex) =>
        Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color
            ? color
            : Color.FromArgb(fallbackHex);

    /// <summary>Main window background (#0B111E).</summary>
    public static Color AppBackground { get; } = Resolve("AppBackground", "#0B111E");

    /// <summary>Card / panel surface (#141C2E).</summary>
    public static Color Surface { get; } = Resolve("Surface", "#141C2E");

    /// <summary>Recessed input/nav surface (#1A2336).</summary>
    public static Color Surface2 { get; } = Resolve("Surface2", "#1A2336");

    /// <summary>Top-most surface, one notch above <see cref="Surface2"/> (#212C43).</summary>
    public static Color Surface3 { get; } = Resolve("Surface3", "#212C43");

    /// <summary>Primary border / divider (#37455F).</summary>
    public static Color Line { get; } = Resolve("Line", "#37455F");

    /// <summary>Softer divider (#2B3651).</summary>
    public static Color LineSoft { get; } = Resolve("LineSoft", "#2B3651");

    /// <summary>Top-edge highlight line (#414C68).</summary>
    public static Color LineTop { get; } = Resolve("LineTop", "#414C68");

    /// <summary>Standard "panel" surface — the same value as <see cref="Surface"/>, named for the Border role.</summary>
    public static Color PanelBackground { get; } = Resolve("PanelBackground", "#141C2E");

    /// <summary>Standard panel border — the same value as <see cref="LineSoft"/>.</summary>
    public static Color PanelBorder { get; } = Resolve("PanelBorder", "#2B3651");

    /// <summary>Grid header band — the same value as <see cref="Surface2"/>.</summary>
    public static Color TableHeaderBand { get; } = Resolve("TableHeaderBand", "#1A2336");

    /// <summary>Grid header colour — the same value as <see cref="TableHeaderBand"/>.</summary>
    public static Color TableHeaderBg { get; } = Resolve("TableHeaderBg", "#1A2336");

    /// <summary>Primary text (#E9EEF7).</summary>
    public static Color TextPrimary { get; } = Resolve("TextPrimary", "#E9EEF7");

    /// <summary>Heading text (#E9EEF7).</summary>
    public static Color TextHeading { get; } = Resolve("TextHeading", "#E9EEF7");

    /// <summary>Muted text (#9AA8BF).</summary>
    public static Color TextMuted { get; } = Resolve("TextMuted", "#9AA8BF");

    /// <summary>Infotext/placeholder (#65748F).</summary>
    public static Color TextMoreMuted { get; } = Resolve("TextMoreMuted", "#65748F");

    /// <summary>Primary accent (#2E63E8).</summary>
    public static Color Accent { get; } = Resolve("Accent", "#2E63E8");

    /// <summary>Hover accent (#5D8CFF), a touch lighter for hover/glow.</summary>
    public static Color AccentLight { get; } = Resolve("AccentLight", "#5D8CFF");

    /// <summary>Selected-tab / accent tint (~14% blue).</summary>
    public static Color AccentTint { get; } = Resolve("AccentTint", "#245D8CFF");

    /// <summary>Accent edge/stroke (~30% blue) for selected surfaces.</summary>
    public static Color AccentEdge { get; } = Resolve("AccentEdge", "#4D5D8CFF");

    /// <summary>Accent chip foreground, a readable blue against <see cref="AccentTint"/>.</summary>
    public static Color AccentChipText { get; } = Resolve("AccentChipText", "#BFD3FF");

    /// <summary>Muted blue for section labels (#8095C9).</summary>
    public static Color LabelBlue { get; } = Resolve("LabelBlue", "#8095C9");

    /// <summary>Ring track (#27365C).</summary>
    public static Color RingTrack { get; } = Resolve("RingTrack", "#27365C");

    /// <summary>Title/hero numbers (#F0B429).</summary>
    public static Color Gold { get; } = Resolve("Gold", "#F0B429");

    /// <summary>Positive/best (#3ECF8E).</summary>
    public static Color Green { get; } = Resolve("Green", "#3ECF8E");

    /// <summary>Warning/mid (#E8973D).</summary>
    public static Color Amber { get; } = Resolve("Amber", "#E8973D");

    /// <summary>Negative/low (#E23A31).</summary>
    public static Color Danger { get; } = Resolve("Danger", "#E23A31");

    /// <summary>Lighter danger tint (#FF5A50).</summary>
    public static Color DangerLight { get; } = Resolve("DangerLight", "#FF5A50");

    /// <summary>RAG "good" (#3ECF8E).</summary>
    public static Color RagGood { get; } = Resolve("RagGood", "#3ECF8E");

    /// <summary>RAG "mid" (#E8973D).</summary>
    public static Color RagMid { get; } = Resolve("RagMid", "#E8973D");

    /// <summary>RAG "low" (#E23A31).</summary>
    public static Color RagLow { get; } = Resolve("RagLow", "#E23A31");

    /// <summary>Graphic pitch turf (#12251D).</summary>
    public static Color PitchTurf { get; } = Resolve("PitchTurf", "#12251D");

    /// <summary>Deeper pitch turf for the gradient (#0A1618).</summary>
    public static Color PitchTurfDeep { get; } = Resolve("PitchTurfDeep", "#0A1618");

    /// <summary>Pitch lines over the turf (#2C5241).</summary>
    public static Color PitchLine { get; } = Resolve("PitchLine", "#2C5241");

    /// <summary>Alternating grid-row surface (#141C2E).</summary>
    public static Color RowOdd { get; } = Resolve("RowOdd", "#141C2E");

    /// <summary>Alternating grid-row surface (#161E30), a touch lighter than <see cref="RowOdd"/>.</summary>
    public static Color RowEven { get; } = Resolve("RowEven", "#161E30");

    /// <summary>Grid-row hover tint (~6% blue).</summary>
    public static Color RowHover { get; } = Resolve("RowHover", "#0F5D8CFF");

    /// <summary>1px cell/grid separator (#2B3651).</summary>
    public static Color CellBorder { get; } = Resolve("CellBorder", "#2B3651");

    /// <summary>Form-field fill (#1A2336).</summary>
    public static Color InputBackground { get; } = Resolve("InputBackground", "#1A2336");

    /// <summary>Trophy emboss colour (#33415F).</summary>
    public static Color TrophyGrey { get; } = Resolve("TrophyGrey", "#33415F");

    /// <summary>Gold seal plate (#1F1A0E).</summary>
    public static Color TrophyGoldPlate { get; } = Resolve("TrophyGoldPlate", "#1F1A0E");

    /// <summary>Slate seal plate (#161E2E).</summary>
    public static Color TrophySlatePlate { get; } = Resolve("TrophySlatePlate", "#161E2E");

    /// <summary>Gold seal plate edge (#73F0B429).</summary>
    public static Color TrophyGoldEdge { get; } = Resolve("TrophyGoldEdge", "#73F0B429");

    /// <summary>Star-count badge fill (#E23A31).</summary>
    public static Color BadgeRed { get; } = Resolve("BadgeRed", "#E23A31");

    /// <summary>Star-count badge text (#FFFFFF).</summary>
    public static Color BadgeRedText { get; } = Resolve("BadgeRedText", "#FFFFFF");

    /// <summary>Graphic pill fill (#212C43).</summary>
    public static Color PillBackground { get; } = Resolve("PillBackground", "#212C43");

    /// <summary>Graphic pill text (#9AA8BF).</summary>
    public static Color PillText { get; } = Resolve("PillText", "#9AA8BF");

    /// <summary>The band colour for an effective-CA value — 170 and above green, 150–169 amber, below 150 the heading colour.</summary>
    public static Color EffectiveCaColor(double effectiveCa)
        => effectiveCa >= 170 ? RagGood
           : effectiveCa >= 150 ? RagMid
           : TextHeading;

    /// <summary>The band colour for a 0–20 fit value — 14 and above green, 11–14 amber, 8–11 the heading colour, below 8 red.</summary>
    public static Color FitColor(double value)
        => value >= 14 ? RagGood
           : value >= 11 ? RagMid
           : value >= 8 ? TextHeading
           : RagLow;

    /// <summary>The band colour for a value on a scale: 0–20 uses <see cref="FitColor"/>, 0–200 uses <see cref="EffectiveCaColor"/>, any other scale the percentage through <see cref="RagColor"/>.</summary>
    public static Color ScaleColor(double value, double maximum)
        => maximum == 20 ? FitColor(value)
           : maximum == 200 ? EffectiveCaColor(value)
           : RagColor(maximum <= 0 ? 0 : value / maximum * 100);

    /// <summary>The band colour for a raw 0–20 attribute — 15 and above green, 11–14 the heading colour, 8–10 amber, 7 and below red.</summary>
    public static Color AttributeColor(int value)
        => value >= 15 ? RagGood
           : value >= 11 ? TextHeading
           : value >= 8 ? RagMid
           : RagLow;

    /// <summary>The band colour for an inverted 0–20 attribute, where a low value is the desirable direction: 15 and above red, 12–14 amber, 11 and below the heading colour.</summary>
    public static Color InvertedAttributeColor(int value)
        => value >= 15 ? RagLow
           : value >= 12 ? RagMid
           : TextHeading;

    /// <summary>The RAG colour for a 0–100 percentage: 70 and above green, 55–69 the heading colour, 40–54 amber, below 40 red.</summary>
    public static Color RagColor(double percent)
        => percent >= 70 ? RagGood : percent >= 55 ? TextHeading : percent >= 40 ? RagMid : RagLow;
}
