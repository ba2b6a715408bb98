/*
 * Scores how well one player suits each slot of a tactic and returns a range-valued result per
 * slot. The constructor resolves each slot's in- and out-of-possession roles and works out the
 * style settings and the team, opposition and per-slot complexity once, so scoring a player only
 * does per-player work. Score turns role ratings, tactical attributes, complexity, exposure,
 * training, support and relationships into ability, buy-in, understanding and next-match parts,
 * then asks TacticalEffectiveness for one overall range. Best works out the player's best rating
 * once and scores every slot against it.
 */
using FMPlayerDb;

namespace FMScoring;

/// <summary>
/// How well a tactic's slots suit a player.
/// Every fit is an interval, so that uncertain input keeps its uncertainty. Pure arithmetic over numbers the caller reads
/// from the database; construct once per search, score many times.
/// </summary>
public sealed class TacticalFit
{
    /// <summary>
    /// Midpoint passed to BuyIn and as both fixed inputs to NextMatch, where no real value is
    /// given.
    /// </summary>
    private const int Neutral = 50;

    /// <summary>
    /// Positions of these attributes in a player's attribute array, looked up once when the type is
    /// first used and then used to index player.Attributes directly.
    /// </summary>
    private static readonly int Anticipation = ScoringAttributes.IndexOf("Anticipation");
    private static readonly int Composure = ScoringAttributes.IndexOf("Composure");
    private static readonly int Concentration = ScoringAttributes.IndexOf("Concentration");
    private static readonly int Decisions = ScoringAttributes.IndexOf("Decisions");
    private static readonly int Versatility = ScoringAttributes.IndexOf("Versatility");
    private static readonly int Adaptability = ScoringAttributes.IndexOf("Adaptability");
    private static readonly int Professionalism = ScoringAttributes.IndexOf("Professionalism");
    private static readonly int Loyalty = ScoringAttributes.IndexOf("Loyalty");

    private readonly TeTactic _tactic;
    /// <summary>
    /// One pair per slot, in slot order, so slotIndex indexes this array and _individualComplexity
    /// alike.
    /// </summary>
    private readonly (TeRole InPossession, TeRole OutOfPossession)[] _roles;
    private readonly int[] _settings;
    private readonly int _teamComplexity;
    private readonly int _oppositionComplexity;
    private readonly int[] _individualComplexity;

    public TacticalFit(TeTactic tactic)
    {
        // Zero slots would leave Best with nothing to return, so the null-forgiving return there
        // relies on this check.
        if (tactic.Slots.Count is 0 or > 11)
            throw new ArgumentException("A tactic has one to eleven slots.", nameof(tactic));
        _tactic = tactic;
        _roles =
        [
            .. tactic.Slots.Select(s => (
                TacticalFitTables.Role(TePhase.InPossession, s.InPossessionRole),
                TacticalFitTables.Role(TePhase.OutOfPossession, s.OutOfPossessionRole))),
        ];
        _settings = StyleSettings(tactic.TeamInstructions);
        _teamComplexity = TeamComplexity(tactic.TeamInstructions);
        _oppositionComplexity = OppositionComplexity(tactic.OppositionInstructions);
        // Built after _roles because each slot's cost reads its resolved roles by the same index.
        _individualComplexity =
        [
            .. tactic.Slots.Select((s, i) => IndividualComplexity(s, _roles[i])),
        ];
    }

    /// <summary>One to eleven slots, positioned.</summary>
    public TeTactic Tactic => _tactic;

    /// <summary>
    /// The array from StyleSettings; ExposurePercents indexes it by storage area 0 to 5, so it
    /// needs at least six entries.
    /// </summary>
    public IReadOnlyList<int> Settings => _settings;

    /// <summary>
    /// The slot the player suits best. Ordering compares the high end of the fit, then the low end on a tie.
    /// </summary>
    public TeResult Best(TePlayer player)
    {
        TeResult? best = null;
        // Worked out once for all slots, because it scans every role at every familiar position
        // and does not depend on the slot.
        int bestRating = BestRating(player.Attributes, player.Familiarity);
        for (int i = 0; i < _tactic.Slots.Count; i++)
        {
            TeResult result = Score(player, i, bestRating);
            // A slot replaces the current best only when strictly better, so when two slots tie on
            // both ends the earlier one is kept.
            if (best is null || result.Overall.High > best.Overall.High ||
                (result.Overall.High == best.Overall.High && result.Overall.Low > best.Overall.Low))
            {
                best = result;
            }
        }
        return best!;
    }

    public TeResult Score(TePlayer player, int slotIndex) =>
        Score(player, slotIndex, BestRating(player.Attributes, player.Familiarity));

    /// <summary>One slot's fit, with the player's best rating worked out once by the caller.</summary>
    private TeResult Score(TePlayer player, int slotIndex, int bestRating)
    {
        TeSlot slot = _tactic.Slots[slotIndex];
        (TeRole role, TeRole out_) = _roles[slotIndex];
        int[] attributes = player.Attributes;
        int familiarityIp = player.Familiarity[(int)slot.Position];
        int[] familiarity = player.Familiarity;
        // With no separate out-of-possession position, the slot's own position is used for both
        // phases.
        int familiarityOop = familiarity[(int)(slot.OutOfPossessionPosition ?? slot.Position)];

        // Each phase is rated with the familiarity of its own position, so a player can suit a
        // slot in one phase but not the other.
        int rooIp = TacticalFitTables.EffectiveAbility(role, TacticalFitTables.RoleRating(role, attributes, familiarityIp), bestRating, familiarityIp, player.CurrentAbility);
        int rooOop = TacticalFitTables.EffectiveAbility(out_, TacticalFitTables.RoleRating(out_, attributes, familiarityOop), bestRating, familiarityOop, player.CurrentAbility);
        TeAbility ability = TacticalEffectiveness.Ability(player.CurrentAbility, rooIp, rooOop);

        int tacticalAbility = TacticalEffectiveness.TacticalAbility(
            attributes[Anticipation], attributes[Composure], attributes[Concentration], attributes[Decisions], attributes[Versatility]);
        int complexity = TacticalEffectiveness.Complexity(_teamComplexity, _individualComplexity[slotIndex], _oppositionComplexity);
        // With no training data, eight zero ranges are used, one for each of the eight exposure
        // entries.
        IReadOnlyList<TeRange> training = player.Training ?? [.. Enumerable.Repeat(TeRange.Single(0), 8)];
        TeUnderstanding understanding = TacticalEffectiveness.Understanding(
            tacticalAbility, complexity, ExposurePercents(player.Exposure, slot), training);

        TeBuyIn buyin = TacticalEffectiveness.BuyIn(
            player.Support ?? TacticalEffectiveness.ProjectedSupport(attributes[Loyalty], attributes[Professionalism], null, 0),
            player.Relationships, player.Partnerships, Neutral);
        TeNextMatch next = TacticalEffectiveness.NextMatch(
            Neutral, Neutral, TacticalEffectiveness.AbsorptionPercent(attributes[Adaptability], attributes[Professionalism]));

        TeRange overall = TacticalEffectiveness.Overall(ability.Score, buyin.Score, understanding.Score, next.Score);
        return new TeResult(slotIndex, overall, ability, buyin, understanding, next);
    }

    public static int[] StyleSettings(IReadOnlyCollection<string> teamInstructions) =>
        TacticalFitSql.StyleSettings(teamInstructions);

    // Sum on ints before rounding, and clamp to the scale.
    public static int TeamComplexity(IEnumerable<string> teamInstructions) =>
        ToHundred(Math.Clamp(1 + teamInstructions.Sum(TacticalFitTables.TeamInstructionCost), 0, 49), of: 49);

    // Caller counts the opposition instructions set. 0-100.
    public static int OppositionComplexity(int fieldsSet) =>
        ToHundred(Math.Clamp(fieldsSet, 0, 44), of: 44);

    /// <summary>
    /// The two instruction sums plus both roles' costs, summed and then clamped to [0, 9].
    /// </summary>
    private static int IndividualComplexity(TeSlot slot, (TeRole InPossession, TeRole OutOfPossession) roles) => ToHundred(
        Math.Clamp(
            1 + (slot.InPossessionInstructions ?? []).Sum(TacticalFitTables.PlayerInstructionCost)
            + 1 + (slot.OutOfPossessionInstructions ?? []).Sum(TacticalFitTables.PlayerInstructionCost)
            + roles.InPossession.ComplexityCost + roles.OutOfPossession.ComplexityCost,
            0, 9),
        of: 9);

    /// <summary>
    /// Scales points out of of to the 0 to 100 range, rounding with TacticalEffectiveness.Round;
    /// callers pass only the constants 49, 44 and 9.
    /// </summary>
    private static int ToHundred(int points, int of) => Math.Clamp(TacticalEffectiveness.Round(points * 100f / of), 0, 100);

    private int[] ExposurePercents(ITeExposure? exposure, TeSlot slot)
    {
        // Entries with no data stay 0, including all eight when exposure is null.
        int[] percents = new int[8];
        if (exposure is null) return percents;
        // Reads the player's exposure to the current setting in one style storage area.
        int Style(int storageArea) =>
            TacticalEffectiveness.ExposurePercent(exposure.Style(storageArea, _settings[storageArea]));
        // Areas 3 to 5 fill entries 0 to 2 and areas 0 to 2 fill entries 4 to 6, leaving 3 and 7
        // for the two shapes.
        percents[0] = Style(3);
        percents[1] = Style(4);
        percents[2] = Style(5);
        percents[4] = Style(0);
        percents[5] = Style(1);
        percents[6] = Style(2);
        // A slot without a shape key leaves that entry at 0.
        if (slot.ShapeKey is { } key) percents[3] = TacticalEffectiveness.ExposurePercent(exposure.Shape(key));
        if (slot.OutOfPossessionShapeKey is { } oopKey)
            percents[7] = TacticalEffectiveness.ExposurePercent(exposure.Shape(oopKey));
        return percents;
    }

    /// <summary>
    /// Each role with the positions it is playable at.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, TePosition[] Positions)> RolePositions =
    [
        ("Goalkeeper"               , [TePosition.GK]),
        ("BallPlayingGoalkeeper"    , [TePosition.GK]),
        ("NoNonsenseGoalkeeper"     , [TePosition.GK]),
        ("FullBack"                 , [TePosition.DL, TePosition.DR]),
        ("NoNonsenseFullBack"       , [TePosition.DL, TePosition.DR]),
        ("InsideFullBack"           , [TePosition.DL, TePosition.DR]),
        ("WingBack"                 , [TePosition.DL, TePosition.DR, TePosition.WBL, TePosition.WBR]),
        ("AdvancedWingBack"         , [TePosition.WBL, TePosition.WBR]),
        ("InsideWingBack"           , [TePosition.WBL, TePosition.WBR]),
        ("PlaymakingWingBack"       , [TePosition.WBL, TePosition.WBR]),
        ("CentreBack"               , [TePosition.DC]),
        ("AdvancedCentreBack"       , [TePosition.DC]),
        ("BallPlayingCentreBack"    , [TePosition.DC]),
        ("NoNonsenseCentreBack"     , [TePosition.DC]),
        ("WideCentreBack"           , [TePosition.DC]),
        ("OverlappingCentreBack"    , [TePosition.DC]),
        ("DefensiveMidfielder"      , [TePosition.DM]),
        ("Anchor"                   , [TePosition.DM]),
        ("HalfBack"                 , [TePosition.DM]),
        ("Regista"                  , [TePosition.DM]),
        ("SegundoVolante"           , [TePosition.DM]),
        ("DeepLyingPlaymaker"       , [TePosition.DM, TePosition.MC]),
        ("BallWinningMidfielder"    , [TePosition.DM, TePosition.MC]),
        ("CentralMidfielder"        , [TePosition.MC]),
        ("BoxToBoxMidfielder"       , [TePosition.MC]),
        ("BoxToBoxPlaymaker"        , [TePosition.MC]),
        ("MidfieldPlaymaker"        , [TePosition.MC]),
        ("Mezzala"                  , [TePosition.MC]),
        ("ChannelMidfielder"        , [TePosition.MC, TePosition.AMC]),
        ("WideMidfielder"           , [TePosition.ML, TePosition.MR]),
        ("DefensiveWinger"          , [TePosition.ML, TePosition.MR]),
        ("WideCentralMidfielder"    , [TePosition.ML, TePosition.MR]),
        ("Winger"                   , [TePosition.ML, TePosition.MR, TePosition.AML, TePosition.AMR]),
        ("InsideWinger"             , [TePosition.ML, TePosition.MR, TePosition.AML, TePosition.AMR]),
        ("PlaymakingWinger"         , [TePosition.ML, TePosition.MR, TePosition.AML, TePosition.AMR]),
        ("InsideForward"            , [TePosition.AML, TePosition.AMR]),
        ("WideForward"              , [TePosition.AML, TePosition.AMR]),
        ("WideTargetForward"        , [TePosition.AML, TePosition.AMR]),
        ("AttackingMidfielder"      , [TePosition.AMC]),
        ("AdvancedPlaymaker"        , [TePosition.AMC]),
        ("Enganche"                 , [TePosition.AMC]),
        ("FreeRole"                 , [TePosition.AMC]),
        ("SecondStriker"            , [TePosition.AMC, TePosition.ST]),
        ("CentreForward"            , [TePosition.ST]),
        ("TargetForward"            , [TePosition.ST]),
        ("Poacher"                  , [TePosition.ST]),
        ("CompleteForward"          , [TePosition.ST]),
        ("ChannelForward"           , [TePosition.ST]),
        ("FalseNine"                , [TePosition.ST]),
        ("DeepLyingForward"         , [TePosition.ST]),
    ];

    /// <summary>
    /// The player's best rating across every role playable at his familiar positions.
    /// </summary>
    public static int BestRating(int[] attributes, int[] familiarity)
    {
        int best = 0;
        foreach ((string name, TePosition[] positions) in RolePositions)
        {
            foreach (TePosition position in positions)
            {
                // Familiarity is indexed by position number, so the array has to cover every
                // position listed in RolePositions.
                int familiarityHere = familiarity[(int)position];
                // Positions with familiarity under 10 are skipped; if none reach 10 the result
                // stays 0.
                if (familiarityHere < 10) continue;
                // A role listed at several positions is rated once for each, since familiarity
                // differs by position, and only the highest rating is kept.
                best = Math.Max(best, TacticalFitTables.RoleRating(TacticalFitTables.Role(TePhase.InPossession, name), attributes, familiarityHere));
            }
        }
        return best;
    }
}
