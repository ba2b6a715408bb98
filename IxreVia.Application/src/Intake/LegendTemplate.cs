using IxreVia.Contracts;

namespace IxreVia.Application.Intake;

/// <summary>
/// The look a legend's portrait is drawn with, as the names FMTools.Player's LegendLook.Parse reads.
/// </summary>
public sealed record LegendFace(
    string? Ethnicity,
    int SkinTone,
    string? HairColour,
    string? HairLength,
    string? EyeColour);

/// <summary>
/// One legend of the shipped catalog (<c>legend_players.json</c>): the name he is keyed by, his
/// player row at his best, and his look. The figures a build reads come off the row; a template
/// without a row reads as empty.
/// </summary>
public sealed record LegendTemplate(string Name, PlayerRow? Player, LegendFace? Face)
{
    public string Position => Player?.PositionSummary ?? "";

    /// <summary>The position key his row was scored best at (GK, CB, FB, ...).</summary>
    public string? BestPositionKey => Player?.BestPositionKey;

    public int CurrentAbility => Player?.CurrentAbility ?? 0;

    public int PotentialAbility => Player?.PotentialAbility ?? 0;

    /// <summary>His age on the row: the age he was at his best.</summary>
    public int Age => Player?.Age ?? 0;

    public string Nation => Player?.NationName ?? Player?.Nation ?? "";

    public int Professionalism => Player?.Professionalism ?? 0;

    public int Ambition => Player?.Ambition ?? 0;
}
