namespace IxreVia.ViewModels.Ambitions;

/// <summary>How ambition states read anywhere they show up, the tab, the strip and top-bar chips
/// included. Spelled out in words and never as a glyph or a colour alone, so colour blindness
/// never leaves the state unreadable.</summary>
public static class AmbitionStates
{
    /// <summary>
    /// Any state not named here, CantTell included, falls to the last arm; Icon and Meaning do the
    /// same. Urgency casts the enum, so the declaration order of AmbitionState decides tile order
    /// on the strip. From lowercases this text for the legend labels.
    /// </summary>
    public static string Text(AmbitionState state) => state switch
    {
        AmbitionState.Met => "Met",
        AmbitionState.OnTrack => "On track",
        AmbitionState.AtRisk => "At risk",
        AmbitionState.Over => "Over",
        AmbitionState.Missed => "Missed",
        _ => "Can't tell",
    };

    /// <summary>A redundant cue, never the only one: every swatch and chip carries a word too.</summary>
    public static string Icon(AmbitionState state) => state switch
    {
        AmbitionState.Met => "✓",
        AmbitionState.OnTrack => "●",
        AmbitionState.AtRisk => "▲",
        AmbitionState.Over => "!",
        AmbitionState.Missed => "✕",
        _ => "?",
    };

    /// <summary>What a state actually means, for the tooltip that explains the icon.</summary>
    public static string Meaning(AmbitionState state) => state switch
    {
        AmbitionState.Met => "Won, reached, or the limit held to the end of the period.",
        AmbitionState.OnTrack => "Under 85 % of a limit, still to reach, or inside the league target.",
        AmbitionState.AtRisk => "85 – 100 % of a limit, debt up since set, or outside the league target.",
        AmbitionState.Over => "A limit is broken but the period is still open, so it can recover.",
        AmbitionState.Missed => "The period ended without it.",
        _ => "The save has a gap. Never counted as a pass or a fail.",
    };

    /// <summary>Lower sorts first: what is already past comes before what can still be pulled back.</summary>
    public static int Urgency(AmbitionState state) => (int)state;
}
