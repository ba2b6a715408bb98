using IxreVia.Contracts;
using FMTools.Development;
using FMTools.MatchEngine;
using FMTools.Suitability;
namespace FMScoring;

/// <summary>
/// Computes every scored position for one player, the tactic scores, the best-fit
/// position and the auxiliary scores.
/// </summary>
/// <remarks>
/// <para>
/// One instance per game edition: the match-engine profiles and, from edition 27 on, the
/// tactical role ratings depend on it, so it is a constructor argument rather than a
/// per-player flag. Not thread-safe; the instance reuses its scratch buffers.
/// </para>
/// </remarks>
public sealed class PlayerScoreCalculator
{
    /// <summary>
    /// A role holding fewer attributes than this is not scored at all instead of being
    /// scored on fragments.
    /// </summary>
    public const double MinimumCompleteness = 2.0 / 3.0;

    /// <summary>The largest native position rating (20, Natural).</summary>
    private const int MaximumPositionRating = 20;

    // The attributes informing the tactical ability score.
    private static readonly int[] TacticalAbilityAttributes =
    [
        ScoringAttributes.IndexOf("Anticipation"),
        ScoringAttributes.IndexOf("Composure"),
        ScoringAttributes.IndexOf("Concentration"),
        ScoringAttributes.IndexOf("Decisions"),
        ScoringAttributes.IndexOf("Versatility"),
    ];

    // The attributes informing the reliability score.
    private static readonly int[] ReliabilityAttributes =
    [
        ScoringAttributes.IndexOf("Consistency"),
        ScoringAttributes.IndexOf("Pressure"),
        ScoringAttributes.IndexOf("ImportantMatches"),
    ];

    private readonly SuitabilityScoringProfile _profile;
    private readonly IReadOnlyList<CompiledMatchEngineProfile> _matchEngineProfiles;
    /// <summary>
    /// Null below edition 27, which RoleRatings reads as no formula for any role. Otherwise one
    /// array per RolePlaybook.Groups entry, in that group's role order; a null entry means the role
    /// has no rating formula.
    /// </summary>
    private readonly TeRole?[][]? _ratingRolesInPossession;
    private readonly TeRole?[][]? _ratingRolesOutOfPossession;
    /// <summary>
    /// Indexed by a position rating clamped to 0-20, so it holds 21 entries.
    /// </summary>
    private readonly double[] _familiarityMultiplier;
    private readonly FMReader.Models.PlayerAttributes _attributes = ScoringAttributes.CreateAttributes();
    private readonly int[] _vector = ScoringAttributes.CreateVector();
    private readonly int[] _positionRatings = new int[RolePlaybook.PositionColumns.Length];
    /// <summary>
    /// Scratch pools for Gather, sized to the full attribute list so any role's pool fits. The
    /// spans handed out alias these buffers, so an instance serves one call at a time.
    /// </summary>
    private readonly double[] _primary = new double[ScoringAttributes.Names.Count];
    private readonly double[] _secondary = new double[ScoringAttributes.Names.Count];
    private readonly double[] _tertiary = new double[ScoringAttributes.Names.Count];

    public PlayerScoreCalculator(SuitabilityScoringProfile? profile = null, int gameEdition = 0)
    {
        _profile = profile ?? SuitabilityScoringProfile.Baseline;
        _matchEngineProfiles = MatchEnginePlaybook.ProfilesFor(gameEdition);
        if (gameEdition >= 27)
        {
            // The tactical fit role behind every scored role, in and out of possession.
            IReadOnlyList<ScoredPositionGroup> groups = RolePlaybook.Groups;
            _ratingRolesInPossession = new TeRole[groups.Count][];
            _ratingRolesOutOfPossession = new TeRole[groups.Count][];
            for (int index = 0; index < groups.Count; index++)
            {
                // Each table follows the group's own role order, so RoleRatings reads it by the
                // same index as the PlayerScores rating arrays.
                _ratingRolesInPossession[index] = groups[index].InPossession.Select(role => TacticalFitTables.ForAppRole(TePhase.InPossession, role.Id)).ToArray();
                _ratingRolesOutOfPossession[index] = groups[index].OutOfPossession.Select(role => TacticalFitTables.ForAppRole(TePhase.OutOfPossession, role.Id)).ToArray();
            }
        }

        // The multiplier is evaluated once per competence, up to "natural", rather than
        // once per role.
        _familiarityMultiplier = new double[MaximumPositionRating + 1];
        for (int competence = 0; competence < _familiarityMultiplier.Length; competence++)
        {
            _familiarityMultiplier[competence] = _profile.FamiliarityMultiplier(competence);
        }
    }

    /// <summary>The identifier of the profile in use, for diagnostics.</summary>
    public string ProfileId => _profile.Id;

    /// <summary>
    /// Scores one player row into a new <see cref="PlayerScores"/>, reusing the dense
    /// vector and position ratings held by this instance.
    /// </summary>
    public PlayerScores Compute(PlayerRow row)
    {
        // The row is copied into the instance's vector and rating buffers, which every call
        // overwrites.
        var result = new PlayerScores { UniqueId = row.UniqueId };
        ScoringAttributes.Fill(row, _vector);
        FillPositionRatings(row, _positionRatings);
        Compute(_vector, _positionRatings, row.PositionSummary, PlayerRowDevelopment.Read(row), result);
        return result;
    }

    /// <summary>
    /// Scores one player into <paramref name="into"/>, which is overwritten in full.
    /// <paramref name="attributes"/> is the dense vector of
    /// <see cref="ScoringAttributes.Names"/> and <paramref name="positionRatings"/> the
    /// native columns of <see cref="RolePlaybook.PositionColumns"/>.
    /// </summary>
    public void Compute(
        int[] attributes,
        int[] positionRatings,
        string? positionSummary,
        in DevelopmentInputs development,
        PlayerScores into)
    {
        IReadOnlyList<ScoredPositionGroup> groups = RolePlaybook.Groups;
        int? bestPosition = null;
        int bestPositionScore = int.MinValue;

        for (int index = 0; index < groups.Count; index++)
        {
            ScoredPositionGroup group = groups[index];

            // The familiarity uses every native column rolled into the position, so the
            // group is scored at the competence the player actually has anywhere on it.
            int familiarityRating = 0;
            foreach (int column in group.FamiliarityColumns)
            {
                familiarityRating = Math.Max(familiarityRating, positionRatings[column]);
            }

            // The clamp keeps out-of-range ratings inside the 21-entry table; a rating of 25 takes
            // the multiplier for 20, and a negative one the multiplier for 0.
            double familiarity = _familiarityMultiplier[Math.Clamp(familiarityRating, 0, MaximumPositionRating)];

            // BestRole writes every slot of the role arrays, scored or null, so a reused
            // PlayerScores keeps nothing from an earlier player.
            double? inPossession = BestRole(attributes, group.InPossession, familiarity, into.RolesInPossession[index], out string? inPossessionRole);
            double? outOfPossession = BestRole(attributes, group.OutOfPossession, familiarity, into.RolesOutOfPossession[index], out string? outOfPossessionRole);

            double? assignment = CombineAssignment(
                inPossession,
                outOfPossession,
                group.InPossession.Length > 0,
                group.OutOfPossession.Length > 0);

            // Role ratings take the raw competence rather than the profile multiplier.
            RoleRatings(attributes, _ratingRolesInPossession?[index], familiarityRating, into.RoleRatingsInPossession[index]);
            RoleRatings(attributes, _ratingRolesOutOfPossession?[index], familiarityRating, into.RoleRatingsOutOfPossession[index]);

            into.InPossession[index] = Round(inPossession);
            into.OutOfPossession[index] = Round(outOfPossession);
            into.Assignment[index] = Round(assignment);
            into.BestRoleInPossession[index] = inPossessionRole;
            into.BestRoleOutOfPossession[index] = outOfPossessionRole;

            // Compared on the rounded assignment with a strict >, so on a tie the first group in
            // RolePlaybook.Groups wins and BestPositionScore always equals
            // Assignment[BestPositionIndex].
            if (into.Assignment[index] is { } value && value > bestPositionScore)
            {
                bestPositionScore = value;
                bestPosition = index;
            }
        }

        // The winning group, on its rounded assignment score.
        into.BestPositionIndex = bestPosition;
        // int.MinValue is only a sentinel and is never exposed, because the score is read only
        // when some group won.
        into.BestPositionScore = bestPosition is null ? null : bestPositionScore;

        into.Development = DevelopmentScoreCalculator.Score(in development);
        into.TacticalAbility = TacticalAbilityOf(attributes);
        into.Reliability = ReliabilityOf(attributes);

        // Sets MatchEngineBestIndex before the skill figures, which are scored at that position.
        ScoreMatchEngine(_matchEngineProfiles, attributes, positionRatings, into);

        // The tactical formulas keep their own interface: the dense vector is projected
        // onto the object they read, reusing the one held by this instance.
        ScoringAttributes.Hydrate(attributes, _attributes);

        // The tactics read _attributes, so Hydrate must run first. A tactic failing the
        // completeness gate is null rather than scored on fragments, and a null position summary
        // is passed as an empty string.
        IReadOnlyList<TacticScoreCatalog.RegisteredTactic> tactics = TacticScoreCatalog.All;
        for (int index = 0; index < tactics.Count; index++)
        {
            into.Tactics[index] = Complete(attributes, tactics[index].RequiredAttributes)
                ? tactics[index].Provider.Score(positionSummary ?? string.Empty, _attributes)
                : null;
        }
    }

    /// <summary>
    /// The match-engine ability per scored position under the selected game's own
    /// position-fit formulas (see <see cref="MatchEngineScorer"/> /
    /// <see cref="MatchEnginePlaybook"/>), with a familiarity-adjusted companion value and
    /// the best position for each.
    /// </summary>
    private static void ScoreMatchEngine(
        IReadOnlyList<CompiledMatchEngineProfile> profiles,
        int[] attributes,
        int[] positionRatings,
        PlayerScores into)
    {
        IReadOnlyList<ScoredPositionGroup> groups = RolePlaybook.Groups;
        int? rawBestPosition = null, adjustedBestPosition = null;
        double rawBestScore = double.MinValue, adjustedBestScore = double.MinValue;

        for (int index = 0; index < profiles.Count; index++)
        {
            // Profile i is read as position group i: its familiarity columns come from
            // RolePlaybook.Groups[index] and its results go to the per-group arrays.
            double? raw = MatchEngineScorer.RawAbility(profiles[index], attributes);
            // An unevaluable formula clears all three figures and takes no part in either best
            // pick.
            if (raw is not double rawValue)
            {
                into.MatchEngineRaw[index] = null;
                into.MatchEngineAdjusted[index] = null;
                into.MatchEngineFamiliarity[index] = null;
                continue;
            }

            int familiarity = 0;
            foreach (int column in groups[index].FamiliarityColumns)
            {
                familiarity = Math.Max(familiarity, positionRatings[column]);
            }

            // This uses MatchEnginePlaybook's own familiarity scale on the unclamped rating, not
            // the profile multiplier used for roles.
            double adjusted = rawValue * MatchEnginePlaybook.Familiarity(familiarity);
            into.MatchEngineRaw[index] = Round(rawValue);
            into.MatchEngineAdjusted[index] = Round(adjusted);
            into.MatchEngineFamiliarity[index] = familiarity;

            // Both picks compare unrounded values with a strict >, so the first position wins a
            // tie. Rounded figures can tie where the raw ones did not.
            if (rawValue > rawBestScore)
            {
                rawBestScore = rawValue;
                rawBestPosition = index;
            }

            if (adjusted > adjustedBestScore)
            {
                adjustedBestScore = adjusted;
                adjustedBestPosition = index;
            }
        }

        into.MatchEngineBestIndex = rawBestPosition;
        into.MatchEngineBestFamiliarIndex = adjustedBestPosition;
        into.MatchEngineAbility = adjustedBestPosition is null ? null : Round(adjustedBestScore);
        into.MatchEngineAbilityRaw = rawBestPosition is null ? null : Round(rawBestScore);

        ScoreMatchEngineSkills(attributes, rawBestPosition, into);
    }

    /// <summary>
    /// The per-skill match-engine ability figures. For each skill, its profile for the
    /// overall best raw position (<paramref name="bestRawIndex"/>, no familiarity
    /// adjustment) is evaluated; without a best position or a profile the skill stays
    /// null. See <see cref="MatchEngineSkillPlaybook"/>.
    /// </summary>
    private static void ScoreMatchEngineSkills(int[] attributes, int? bestRawIndex, PlayerScores into)
    {
        IReadOnlyList<IReadOnlyList<CompiledMatchEngineProfile>> skillProfiles = MatchEngineSkillPlaybook.Profiles;
        for (int skillIndex = 0; skillIndex < skillProfiles.Count; skillIndex++)
        {
            // Each skill table is indexed by position like the main profiles. Without a best raw
            // position every skill stays null.
            CompiledMatchEngineProfile? profile = bestRawIndex is int position ? skillProfiles[skillIndex][position] : null;
            into.MatchEngineSkillRaw[skillIndex] = profile is null ? null : Round(MatchEngineScorer.RawAbility(profile, attributes));
        }
    }

    /// <summary>
    /// Writes the key-attribute rating of every role of one position into
    /// <paramref name="into"/>, in <see cref="RolePlaybook.Groups"/>' own role order. A
    /// role without a rating formula, without a key attribute, or with any of its
    /// attributes missing stays null rather than reading a fragment of the formula.
    /// </summary>
    private static void RoleRatings(int[] attributes, TeRole?[]? roles, int familiarity, int?[] into)
    {
        for (int index = 0; index < into.Length; index++)
        {
            TeRole? role = roles is null ? null : roles[index];
            // Key.Length is tested separately because AllPresent is true for an empty list;
            // without this test, a role without key attributes would still be rated.
            into[index] = role is not null
                && AllPresent(attributes, role.Key)
                && AllPresent(attributes, role.Preferable)
                && AllPresent(attributes, role.Inverse)
                && role.Key.Length > 0
                    ? TacticalFitTables.RoleRating(role, attributes, familiarity)
                    : null;
        }
    }

    /// <summary>
    /// The tactical ability score. Null when any constituent attribute is missing; see
    /// <see cref="TacticalEffectiveness.TacticalAbility"/>.
    /// </summary>
    private static int? TacticalAbilityOf(int[] attributes)
    {
        int[] indices = TacticalAbilityAttributes;
        return AllPresent(attributes, indices)
            ? TacticalEffectiveness.TacticalAbility(
                attributes[indices[0]],
                attributes[indices[1]],
                attributes[indices[2]],
                attributes[indices[3]],
                attributes[indices[4]])
            : null;
    }

    /// <summary>
    /// The reliability score from Consistency (<see cref="ReliabilityAttributes"/>[0]),
    /// Pressure (1) and Important matches (2). Null when any of the three is missing.
    /// </summary>
    private static int? ReliabilityOf(int[] attributes)
    {
        int[] indices = ReliabilityAttributes;
        return AllPresent(attributes, indices)
            ? Reliability.Score(attributes[indices[0]], attributes[indices[1]], attributes[indices[2]])
            : null;
    }

    /// <summary>
    /// An attribute at 0 or below counts as missing, and an empty index list passes.
    /// </summary>
    private static bool AllPresent(int[] attributes, int[] indices)
    {
        foreach (int index in indices)
        {
            if (attributes[index] <= 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Gathers the native positional ratings of a player row, in
    /// <see cref="RolePlaybook.PositionColumns"/> order.
    /// </summary>
    public static void FillPositionRatings(PlayerRow row, int[] target)
    {
        // The order must match RolePlaybook.PositionColumns, since every group's
        // FamiliarityColumns index into this array.
        target[0] = row.PosGoalkeeper;
        target[1] = row.PosDefenderLeft;
        target[2] = row.PosDefenderCentre;
        target[3] = row.PosDefenderRight;
        target[4] = row.PosWingBackLeft;
        target[5] = row.PosWingBackRight;
        target[6] = row.PosDefensiveMidfielder;
        target[7] = row.PosMidfielderLeft;
        target[8] = row.PosMidfielderCentre;
        target[9] = row.PosMidfielderRight;
        target[10] = row.PosAttackingMidfielderLeft;
        target[11] = row.PosAttackingMidfielderCentre;
        target[12] = row.PosAttackingMidfielderRight;
        target[13] = row.PosStriker;
    }

    /// <summary>
    /// Gathers the native positional ratings off
    /// <see cref="FMTools.Models.Attributes.PositionRatings"/>, in
    /// <see cref="RolePlaybook.PositionColumns"/> order -- the same shape
    /// <see cref="FillPositionRatings(PlayerRow, int[])"/> writes from a database row.
    /// A null <paramref name="positions"/> leaves <paramref name="target"/> untouched.
    /// </summary>
    public static void FillPositionRatings(FMTools.Models.Attributes.PositionRatings? positions, int[] target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A reused buffer therefore still holds the previous player's ratings.
        if (positions is null)
        {
            return;
        }

        target[0] = positions.Goalkeeper;
        target[1] = positions.DefenderLeft;
        target[2] = positions.DefenderCentre;
        target[3] = positions.DefenderRight;
        target[4] = positions.WingBackLeft;
        target[5] = positions.WingBackRight;
        target[6] = positions.DefensiveMidfielder;
        target[7] = positions.MidfielderLeft;
        target[8] = positions.MidfielderCentre;
        target[9] = positions.MidfielderRight;
        target[10] = positions.AttackingMidfielderLeft;
        target[11] = positions.AttackingMidfielderCentre;
        target[12] = positions.AttackingMidfielderRight;
        target[13] = positions.Striker;
    }

    // ---------------------------------------------------------------------
    //  Per-role scoring
    // ---------------------------------------------------------------------

    private double? BestRole(
        int[] attributes,
        ScoredRole[] roles,
        double multiplier,
        int?[] into,
        out string? bestRole)
    {
        bestRole = null;
        double? best = null;

        for (int index = 0; index < roles.Length; index++)
        {
            ScoredRole role = roles[index];
            // Written before the null check, so every role, scored or not, lands in the audit
            // arrays.
            double? score = ScoreRole(attributes, role, multiplier);
            into[index] = Round(score);

            if (score is not double value)
            {
                continue;
            }

            // Strict comparison keeps the first role on a tie, so the displayed roles
            // follow the order the rolebooks lists them in.
            if (best is double current && value <= current)
            {
                continue;
            }

            best = value;
            bestRole = role.DisplayName;
        }

        return best;
    }

    /// <summary>
    /// Scores one role: the 0-20 blend times its familiarity multiplier, clamped and
    /// brought to 0-100. Null without a primary attribute, below the completeness gate,
    /// or when the blend holds no score.
    /// </summary>
    private double? ScoreRole(int[] attributes, ScoredRole role, double multiplier)
    {
        // Each pool fills its own buffer, so the three spans stay valid together until the next
        // ScoreRole call.
        ReadOnlySpan<double> primary = Gather(attributes, role.Primary, _primary);
        ReadOnlySpan<double> secondary = Gather(attributes, role.Secondary, _secondary);
        ReadOnlySpan<double> tertiary = Gather(attributes, role.Tertiary, _tertiary);

        if (primary.Length == 0)
        {
            // No primary attribute (a Balanced-style role, which is left empty on
            // purpose) or a player whose assigned attributes all missed: not a score,
            // rather than a perfect or a fragment of one.
            return null;
        }

        // Present attributes across all pools are counted against MappedAttributes: 10 mapped
        // attributes need 7 present (10 × 2/3 ≈ 6.67).
        if (primary.Length + secondary.Length + tertiary.Length < role.MappedAttributes * MinimumCompleteness)
        {
            return null;
        }

        RoleScoreFormula.Blend blend = RoleScoreFormula.Combine(primary, secondary, tertiary, _profile);
        if (!blend.HasScore)
        {
            return null;
        }

        // The clamp keeps the product in 0-20 whatever the multiplier. For example, 15.2 × 0.9 =
        // 13.68, which becomes 68.4 on the 0-100 scale.
        double score20 = Math.Clamp(blend.Score20 * multiplier, 0, 20);
        return Math.Round(score20 * 5, 1);
    }

    /// <summary>
    /// Gathers the present values of one pool into the front of <paramref name="into"/>.
    /// </summary>
    private static ReadOnlySpan<double> Gather(int[] attributes, int[] indices, double[] into)
    {
        int count = 0;
        foreach (int index in indices)
        {
            int value = attributes[index];
            if (value > 0)
            {
                // Missing values are skipped, not entered as 0, so they do not pull the blend
                // down.
                into[count++] = value;
            }
        }

        return into.AsSpan(0, count);
    }

    /// <summary>
    /// Whether enough of the attributes a table uses are present, the completeness gate
    /// of <see cref="MinimumCompleteness"/> applied to a whole table.
    /// </summary>
    private static bool Complete(int[] attributes, int[] required)
    {
        int present = 0;
        foreach (int index in required)
        {
            if (attributes[index] > 0)
            {
                present++;
            }
        }

        // This is the same 2/3 rule: 4 required attributes need 3 present (4 × 2/3 ≈ 2.67). An
        // empty list passes.
        return present >= required.Length * MinimumCompleteness;
    }

    /// <summary>
    /// The job-in-the-team assignment: a mean of the two tactical phases when both
    /// exist, the only one otherwise (the goalkeeper carries no duty).
    /// </summary>
    private static double? CombineAssignment(
        double? inPossession,
        double? outOfPossession,
        bool hasInPossession,
        bool hasOutOfPossession)
    {
        // A group that has roles in a phase needs a score there; a phase without any
        // role (the goalkeeper) contributes none.
        if (hasInPossession && inPossession is null)
        {
            return null;
        }

        if (hasOutOfPossession && outOfPossession is null)
        {
            return null;
        }

        // Reached only when every phase that has roles is scored, so a null here means the phase
        // has no roles.
        if (inPossession is null)
        {
            return outOfPossession;
        }

        // Both phases weigh equally and the unrounded phase scores are used, so the result can
        // differ from the mean of the rounded InPossession and OutOfPossession. For example, 70.0
        // and 65.0 give 67.5, stored as 68.
        return outOfPossession is null
            ? inPossession
            : Math.Round(inPossession.Value * 0.5 + outOfPossession.Value * 0.5, 1);
    }

    /// <summary>
    /// Math.Round rounds halves to even: 67.5 becomes 68, and 68.5 also becomes 68.
    /// </summary>
    private static int? Round(double? score100) =>
        score100 is double value ? (int)Math.Round(value) : null;
}
