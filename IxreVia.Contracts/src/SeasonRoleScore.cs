namespace IxreVia.Contracts;

/// <summary>
/// A season-level composite: a weighted combination of existing per-season
/// percentiles (<c>{Field}Pctl</c>) or, to nest, of other season scores
/// (<c>{Score}{SeasonRoleScores.Suffix}</c>).
/// </summary>
/// <param name="Terms">Weighted references that make up the score.</param>
/// <param name="MinSeasons">The fewest seasons a player needs for the score.</param>
public sealed record SeasonRoleScore(
    string Family, string[] Families, string Role,
    RoleScoreTerm[] Terms, int MinSeasons = 1)
{
    /// <summary>Fraction of the summed weight that must be hydrated to emit the column at all.</summary>
    public const double MinWeightPresent = 0.6;
}

/// <summary>One weighted reference inside a <see cref="SeasonRoleScore"/>. The
/// field names the source by convention: a per-season percentile column, or
/// <c>{Score}{SeasonRoleScores.Suffix}</c> for the nest level below.</summary>
/// <param name="Field">The referenced column.</param>
public sealed record RoleScoreTerm(string Field, double Weight);

/// <summary>
/// Every preset's weights sum to 1, so MinWeightPresent of 0.6 needs terms worth at least 0.6
/// present. ShotStopper can be emitted with only its 0.7 term, but not with only its 0.3 term.
/// </summary>
public static class SeasonRoleScores
{
    /// <summary>Nest a score by naming <c>{Score name}{Suffix}</c>, not a flat column.</summary>
    public const string Suffix = "Score";

    /// <summary>
    /// Callers pass the base field, and the suffix is added here: P("SaveShare", .3) refers to
    /// "SaveSharePctl".
    /// </summary>
    private static RoleScoreTerm P(string field, double weight) => new(field + "Pctl", weight);

    /// <summary>
    /// The name is a preset Label. BoxToBox uses S("BallWinner") and S("BallCarrier"), giving
    /// "BallWinnerScore" and "BallCarrierScore", and both are presets listed before it.
    /// </summary>
    private static RoleScoreTerm S(string score, double weight) => new(score + Suffix, weight);

    /// <summary>
    /// The preset season scores: a label, a short word, and the spec whose role
    /// phrase reads after "is".
    /// </summary>
    public static readonly IReadOnlyList<(string Label, string Word, SeasonRoleScore Spec)> Presets = new (string, string, SeasonRoleScore)[]
    {
        ("ShotStopper", "ShotStp", new("GK", ["GK"], "a shot stopper", [ P("ExpectedGoalsPreventedX100", .7), P("SaveShare", .3) ])),
        ("AerialDominance", "AerDom", new("CB", ["CB"], "dominant in the air", [ P("HeadersWon", .5), P("HeaderWinRate", .5) ])),
        ("Stopper", "Stopper", new("CB", ["CB"], "a stopper", [ P("TacklesCompleted", .3), P("Interceptions", .3), P("Clearances", .2), P("Blocks", .2) ])),
        ("BallPlayingCb", "BPCB", new("CB", ["CB"], "a ball-playing centre back", [ P("ProgressivePasses", .4), P("PassCompletionRate", .3), P("PassesCompleted", .2), P("BallLossShare", .1) ])),

        ("AttackingFullBack", "AttFB", new("FB", ["FB"], "an attacking full back", [ P("ProgressivePasses", .3), P("ExpectedAssistsX100", .3), P("KeyPasses", .2), P("CrossesCompleted", .2) ])),
        ("DefensiveFullBack", "DefFB", new("FB", ["FB"], "a defensive full back", [ P("TacklesCompleted", .3), P("Interceptions", .3), P("PressuresCompleted", .25), P("HeaderWinRate", .15) ])),
        ("Engine", "Engine", new("FB", ["FB", "DM-CM"], "an engine", [ P("Sprints", .4), P("PressuresAttempted", .4), P("DistanceKilometresX10", .2) ])),

        ("BallWinner", "BallWin", new("DM-CM", ["DM-CM"], "a ball winner", [ P("PossessionWon", .3), P("TacklesCompleted", .25), P("Interceptions", .25), P("PressuresCompleted", .2) ])),
        ("DeepPlaymaker", "DeepPM", new("DM-CM", ["DM-CM"], "a deep playmaker", [ P("ProgressivePasses", .4), P("PassesCompleted", .25), P("BallLossShare", .2), P("PassCompletionRate", .15) ])),
        ("BallCarrier", "Carrier", new("DM-CM", ["DM-CM", "AM"], "a ball carrier", [ P("DribblesMade", .5), P("FoulsAgainst", .25), P("BallLossShare", .25) ])),
        ("BoxToBox", "B2B", new("DM-CM", ["DM-CM"], "a box-to-box midfielder", [ S("BallWinner", 1d / 3), S("BallCarrier", 1d / 3), P("NpxGxAPer90", 1d / 3) ])),
        ("BallSecurity", "Secure", new("DM-CM", ["DM-CM"], "secure in possession", [ P("BallLossShare", .5), P("PassCompletionRate", .3), P("PassesCompleted", .2) ])),

        ("ChanceCreator", "Creator", new("AM-W", ["AM", "W"], "a chance creator", [ P("ExpectedAssistsX100", .4), P("KeyPasses", .25), P("ClearCutChancesCreated", .25), P("ProgressivePasses", .1) ])),
        ("DribblingWinger", "Dribbler", new("AM-W", ["W", "AM"], "a dribbling winger", [ P("DribblesMade", .4), P("NpxGxAPer90", .4), P("FoulsAgainst", .2) ])),
        ("PressingForward", "Presser", new("AM-W", ["AM", "W", "ST"], "a pressing forward", [ P("PressuresAttempted", .5), P("PressuresCompleted", .3), P("PossessionWon", .2) ])),

        ("BoxThreat", "BoxThr", new("ST", ["ST"], "a threat in the box", [ P("NonPenaltyExpectedGoalsX100", .6), P("ShotAttempts", .4) ])),
        ("Finisher", "Finish", new("ST", ["ST"], "a finisher", [ P("GoalsMinusXg", 1) ], MinSeasons: 2)),
        ("TargetMan", "Target", new("ST", ["ST"], "a target man", [ P("HeadersWon", .4), P("HeaderWinRate", .25), P("PassesCompleted", .2), P("FoulsAgainst", .15) ])),
    };
}
