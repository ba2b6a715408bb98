using IxreVia.ViewModels.Players;

namespace FMDbApp.Controls;

/// <summary>
/// One standout skill chip, already resolved to its band. Top-band skills are flagged through
/// <see cref="IsTop"/>; the top two bands take the green tone, <see cref="SkillBand.Average"/> an
/// amber tone, the lowest band the low RAG colour and every other band a muted tone.
/// </summary>
public sealed record StandoutSkillChip(string Skill, double Percentile, string Tooltip)
{
    /// <summary>
    /// Recomputed on every read, so Text, IsTop and Tone always agree with the current Percentile.
    /// </summary>
    public SkillBand Band => SkillBands.Of(Percentile);
    public string Text => $"{Skill} · {SkillBands.Name(Band)}";
    public bool IsTop => Band == SkillBand.Elite;

    /// <summary>
    /// Elite and Strong share the green tone; any band not listed here falls to the muted tone rather
    /// than failing.
    /// </summary>
    public Color Tone => Band switch
    {
        SkillBand.Elite or SkillBand.Strong => ThemeColors.Green,
        SkillBand.Average => ThemeColors.Amber,
        SkillBand.Poor => ThemeColors.RagLow,
        _ => ThemeColors.TextMuted,
    };
}
