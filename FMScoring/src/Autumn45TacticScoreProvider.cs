using FMReader.Models;
using FMTools.Models;

namespace FMScoring;

/// <summary>
/// The shipped provider: FM Tools' Autumn 4.5 tactic, scored from acceleration,
/// agility, anticipation, balance, concentration, dribbling, jumping reach,
/// pace, stamina and work rate.
/// </summary>
public sealed class Autumn45TacticScoreProvider : ITacticScoreProvider
{
    public string Id => "autumn-4.5";

    /// <summary>
    /// These names must match ScoringAttributes, or building TacticScoreCatalog throws.
    /// </summary>
    public IReadOnlyList<string> RequiredAttributes =>
    [
        "Pace", "Acceleration", "WorkRate", "Anticipation", "JumpingReach",
        "Dribbling", "Balance", "Agility", "Concentration", "Stamina",
    ];

    /// <summary>
    /// The scoring is delegated, and positionSummary is passed through unchanged.
    /// </summary>
    public TacticScore Score(string positionSummary, PlayerAttributes attributes)
    {
        var (overall, inPossession, outOfPossession) =
            FMTools.Models.TacticScores.Autumn4_5.CalculateScores(positionSummary, attributes);
        return new TacticScore(overall, inPossession, outOfPossession);
    }
}
