/*
 * Two records for hub display: a match result whose fill and text colours follow its letter, and a
 * competition whose tooltip joins its name, status and detail.
 */
using FMDbApp.Controls;

namespace FMDbApp.ViewModels;

public sealed record HubResult(string Letter, string Match)
{
    /// <summary>
    /// Any letter other than "W" or "L" falls back to the neutral surface and muted text; the win
    /// and loss fills are the text colours made translucent.
    /// </summary>
    public Color Fill => Letter switch
    {
        "W" => ThemeColors.Green.WithAlpha(0.18f),
        "L" => ThemeColors.DangerLight.WithAlpha(0.16f),
        _ => ThemeColors.Surface3,
    };

    public Color Text => Letter switch
    {
        "W" => ThemeColors.Green,
        "L" => ThemeColors.DangerLight,
        _ => ThemeColors.TextMuted,
    };
}

public sealed record HubCompetition(
    string Name,
    string Status,
    string Detail,
    Color StatusColor)
{
    public string Tip => $"{Name}: {Status} · {Detail}";
}
