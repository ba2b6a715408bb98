using IxreVia.Contracts;
using FMTools.Development;
namespace FMScoring;

/// <summary>
/// Holds all the scored values for one player. The column position is the
/// <see cref="RolePlaybook.Groups"/> index and the role position the rolebook's, so the
/// result doubles as a lookup into <see cref="RolePlaybook"/>.
/// </summary>
public sealed class PlayerScores
{
    /// <summary>
    /// Every array is sized from RolePlaybook.Groups, TacticScoreCatalog.All and
    /// MatchEngineSkillPlaybook.Skills when the object is built. These sizes match the loops in
    /// PlayerScoreCalculator.Compute, so an instance fits those lists as they stood then.
    /// </summary>
    public PlayerScores()
    {
        IReadOnlyList<ScoredPositionGroup> groups = RolePlaybook.Groups;
        int groupCount = groups.Count;

        // An entry is null when a group with roles in a phase got no score there. Such a group can
        // never become the best position.
        Assignment = new int?[groupCount];
        InPossession = new int?[groupCount];
        OutOfPossession = new int?[groupCount];
        BestRoleInPossession = new string?[groupCount];
        BestRoleOutOfPossession = new string?[groupCount];
        // One slot per registered tactic, indexed like TacticScoreCatalog.All.
        Tactics = new TacticScore?[TacticScoreCatalog.All.Count];
        MatchEngineRaw = new int?[groupCount];
        MatchEngineAdjusted = new int?[groupCount];
        MatchEngineFamiliarity = new int?[groupCount];
        // Indexed like MatchEngineSkillPlaybook.Skills. Every entry stays null when no raw best
        // position exists.
        MatchEngineSkillRaw = new int?[MatchEngineSkillPlaybook.Skills.Count];
        RolesInPossession = new int?[groupCount][];
        RolesOutOfPossession = new int?[groupCount][];

        // The key-attribute rating of each role, in RolePlaybook.Groups' own role order
        // both in and out of possession. Null until PlayerScoreCalculator.Compute writes
        // them.
        RoleRatingsInPossession = new int?[groupCount][];
        RoleRatingsOutOfPossession = new int?[groupCount][];

        for (int index = 0; index < groupCount; index++)
        {
            // Inner arrays take each group's role counts, the same lengths BestRole and
            // RoleRatings walk and the same order as RolePlaybook.Groups lists the roles.
            RolesInPossession[index] = new int?[groups[index].InPossession.Length];
            RolesOutOfPossession[index] = new int?[groups[index].OutOfPossession.Length];
            RoleRatingsInPossession[index] = new int?[groups[index].InPossession.Length];
            RoleRatingsOutOfPossession[index] = new int?[groups[index].OutOfPossession.Length];
        }
    }

    /// <summary>The player's Unique ID, taken from the source row.</summary>
    public long UniqueId { get; set; }

    /// <summary>
    /// The job in the team, per position: the mean of the two tactical phases when both
    /// exist, the only one otherwise.
    /// </summary>
    public int?[] Assignment { get; }

    /// <summary>
    /// The player ranking in the position when in possession: the best role of the
    /// position, rounded once at the end.
    /// </summary>
    public int?[] InPossession { get; }

    /// <summary>Idem, out of possession.</summary>
    public int?[] OutOfPossession { get; }

    /// <summary>
    /// The role, per position, behind <see cref="InPossession"/>, captured as the
    /// formula is evaluated and not re-derived. Null when no role held enough data to be
    /// scored.
    /// </summary>
    public string?[] BestRoleInPossession { get; }

    /// <summary>Idem, out of possession; see <see cref="BestRoleInPossession"/>.</summary>
    public string?[] BestRoleOutOfPossession { get; }

    /// <summary>
    /// The score of every role, per position and in the order
    /// <see cref="RolePlaybook.Groups"/> lists them: the data between which the best was
    /// picked, kept as the audit trail. Null when the role could not be scored.
    /// </summary>
    public int?[][] RolesInPossession { get; }

    /// <summary>
    /// The score of every role, per position and in the order
    /// <see cref="RolePlaybook.Groups"/> lists them: the data between which the best was
    /// picked, kept as the audit trail. Null when the role could not be scored.
    /// </summary>
    public int?[][] RolesOutOfPossession { get; }

    /// <summary>
    /// The key-attribute rating of every role, per position and in the order
    /// <see cref="RolePlaybook.Groups"/> lists them (see
    /// <c>TacticalFitTables.RoleRating</c>). Null where the role's formula could not be
    /// evaluated (an attribute missing, or no key attribute at all).
    /// </summary>
    public int?[][] RoleRatingsInPossession { get; }

    /// <summary>
    /// Idem, out of possession; see <see cref="RoleRatingsInPossession"/>.
    /// </summary>
    public int?[][] RoleRatingsOutOfPossession { get; }

    /// <summary>
    /// The tactical suitability of every catalogued tactic, in
    /// <see cref="TacticScoreCatalog.All"/>. Null when too few required attributes are
    /// present.
    /// </summary>
    public TacticScore?[] Tactics { get; }

    /// <summary>
    /// The index of the <see cref="RolePlaybook.Groups"/> group retained as the player's
    /// best fit. Null for a player with no scoreable position at all.
    /// </summary>
    public int? BestPositionIndex { get; set; }

    /// <summary>
    /// The assignment score of the winning group, read back from <see cref="Assignment"/>.
    /// </summary>
    public int? BestPositionScore { get; set; }

    /// <summary>
    /// The technical key of the winning group. Null without a best position.
    /// </summary>
    public string? BestPositionKey =>
        BestPositionIndex is int index ? RolePlaybook.Groups[index].Key : null;

    /// <summary>
    /// The display name of the winning group. Null without a best position.
    /// </summary>
    public string? BestPosition =>
        BestPositionIndex is int index ? RolePlaybook.Groups[index].DisplayName : null;

    /// <summary>The development score, or null.</summary>
    public int? Development { get; set; }

    /// <summary>The tactical ability score, or null.</summary>
    public int? TacticalAbility { get; set; }

    /// <summary>The reliability score, or null.</summary>
    public int? Reliability { get; set; }

    /// <summary>
    /// The player's best familiarity-adjusted match-engine ability across the scored
    /// positions. Null when no formula could be evaluated.
    /// </summary>
    public int? MatchEngineAbility { get; set; }

    /// <summary>
    /// The best match-engine ability without the familiarity adjustment.
    /// </summary>
    public int? MatchEngineAbilityRaw { get; set; }

    /// <summary>
    /// The position with the highest raw match-engine ability, regardless of
    /// familiarity; it may differ from <see cref="BestPosition"/>. Kept as its own value
    /// rather than derived from <see cref="BestPositionIndex"/>.
    /// </summary>
    public int? MatchEngineBestIndex { get; set; }

    /// <summary>
    /// Derived from MatchEngineBestIndex on every read, so it follows any later change to the
    /// index; null without one.
    /// </summary>
    public string? MatchEngineBestPosition =>
        MatchEngineBestIndex is int index ? RolePlaybook.Groups[index].DisplayName : null;

    /// <summary>
    /// The technical key for the same index, null without a best raw position.
    /// </summary>
    public string? MatchEngineBestPositionKey =>
        MatchEngineBestIndex is int index ? RolePlaybook.Groups[index].Key : null;

    /// <summary>
    /// The position the familiarity-adjusted <see cref="MatchEngineAbility"/> is computed
    /// for (<c>raw × familiarity</c>, maximised), which can differ from
    /// <see cref="MatchEngineBestIndex"/> whenever the player's familiarity with the top
    /// raw position is low.
    /// </summary>
    public int? MatchEngineBestFamiliarIndex { get; set; }

    /// <summary>
    /// The position behind MatchEngineAbility, derived from MatchEngineBestFamiliarIndex on every
    /// read.
    /// </summary>
    public string? MatchEngineBestFamiliarPosition =>
        MatchEngineBestFamiliarIndex is int index ? RolePlaybook.Groups[index].DisplayName : null;

    /// <summary>
    /// The key for the same familiarity-adjusted index, null when no formula could be evaluated.
    /// </summary>
    public string? MatchEngineBestFamiliarPositionKey =>
        MatchEngineBestFamiliarIndex is int index ? RolePlaybook.Groups[index].Key : null;

    /// <summary>
    /// The rounded raw match-engine ability per position, in the order of
    /// <see cref="RolePlaybook.Groups"/>. Null where the position's formula could not be
    /// evaluated.
    /// </summary>
    public int?[] MatchEngineRaw { get; }

    /// <summary>
    /// The same per-position figure as <see cref="MatchEngineRaw"/>, multiplied by
    /// <see cref="MatchEnginePlaybook.Familiarity"/> for the player's highest rating at
    /// any of the position's constituent columns.
    /// </summary>
    public int?[] MatchEngineAdjusted { get; }

    /// <summary>
    /// The player's highest positional rating (out of 20) across the columns belonging
    /// to each position, the input of <see cref="MatchEngineAdjusted"/>.
    /// </summary>
    public int?[] MatchEngineFamiliarity { get; }

    /// <summary>
    /// One match-engine ability figure per <see cref="MatchEngineSkillPlaybook.Skills"/>
    /// entry, each evaluated with that skill's profile at the player's best raw position
    /// (<see cref="MatchEngineBestIndex"/> -- see <see cref="MatchEngineSkillPositionKey"/>);
    /// not familiarity-adjusted.
    /// </summary>
    public int?[] MatchEngineSkillRaw { get; }

    /// <summary>
    /// The position (<see cref="RolePlaybook.Groups"/> key) <see cref="MatchEngineSkillRaw"/>
    /// was computed for -- the overall best raw position, shared by every skill.
    /// </summary>
    public string? MatchEngineSkillPositionKey => MatchEngineBestPositionKey;
}
