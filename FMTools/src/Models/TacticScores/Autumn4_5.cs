/*
 * Scores a player's attributes for one tactical profile on a 0–100 scale. Score sorts the position
 * string into a role family, caching it in a size-limited concurrent map. It then maps pace,
 * acceleration, work rate, anticipation, jumping reach, dribbling and balance onto target curves.
 * These are blended into overall, in-possession and out-of-possession figures weighted mostly
 * toward quickness, minus a penalty for attributes under fixed minimums. CalculateScore adds
 * rounded components and warnings to that result, while CalculateScores returns only the three
 * totals.
 */
using System.Collections.Concurrent;
using FMReader.Models;

namespace FMTools.Models.TacticScores;

/// <summary>
/// Autumn 4-5 tactical score, derived from
/// <c>methodology/fm-scouting-model.md</c> §4.1.
/// </summary>
public static class Autumn4_5 {
    /// <summary>
    /// Attribute values use the 0–20 range that the scoring curves clamp to; a target is where a
    /// curve reaches 85, and the elite value is where it reaches 100.
    /// </summary>
    private const int TargetPace = 18;
    private const int TargetAcceleration = 18;
    private const int ElitePhysical = 20;
    private const int MinimumWorkRate = 6;
    private const int MinimumAgility = 6;
    private const int MinimumConcentration = 6;
    private const int MinimumStamina = 6;
    private const int TargetWorkRate = 10;
    private const int TargetAnticipation = 10;
    private const int TargetJumpingReach = 10;
    private const int TargetJumpingReachDefender = 15;
    private const int TargetDribbling = 10;
    private const int TargetDribblingWidePlayersAndSecondStriker = 14;
    private const int TargetBalance = 10;
    private const int SolidSecondary = 15;
    /// <summary>
    /// Each point an attribute falls below its minimum costs 4 score points, capped at 30; e.g.
    /// Stamina 4 and Agility 5 give (2 + 1) * 4 = 12.
    /// </summary>
    private const int FloorPenaltyPerPoint = 4;
    private const int MaximumFloorPenalty = 30;
    /// <summary>
    /// Role families are keyed by the raw position string with ordinal comparison; once about
    /// MaxRememberedPositions entries exist, new strings are still classified but no longer stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AutumnRoleFamily> RoleFamilies =
        new(StringComparer.Ordinal);
    private const int MaxRememberedPositions = 4096;

    public static double Calculate(FoundPlayer player) =>
        CalculateScore(player).Overall;

    public static Autumn4_5Score CalculateScore(FoundPlayer player) =>
        CalculateScore(player.Position, player.Attributes, player.Traits);

    public static Autumn4_5Score CalculateScore(
        string position,
        PlayerAttributes attributes,
        IReadOnlyList<string>? traits = null
    ) {
        var scored = Score(position, attributes);

        // Component weights match the overall blend in Score; floor security has weight 0 and is
        // shown only, since the same minimums reach the totals through the floor penalty.
        var components = new[]
        {
            new Autumn4_5ScoreComponent("Quickness", RoundScore(scored.Quickness), 55),
            new Autumn4_5ScoreComponent("Game reading / pressing", RoundScore(scored.GameReading), 15),
            new Autumn4_5ScoreComponent("Role booster", RoundScore(scored.JumpingReach), 15),
            new Autumn4_5ScoreComponent("Ball-carrying stability", RoundScore(scored.BallCarrying), 15),
            new Autumn4_5ScoreComponent("Minimum floor security", RoundScore(scored.FloorSecurity), 0)
        };

        return new Autumn4_5Score(
            scored.Overall,
            scored.InPossession,
            scored.OutOfPossession,
            scored.RoleFamily,
            scored.FloorPenalty,
            components,
            BuildWarnings(attributes)
        );
    }

    /// <summary>
    /// Returns the same three totals without building components or warnings.
    /// </summary>
    public static (int Overall, int InPossession, int OutOfPossession) CalculateScores(
        string position,
        PlayerAttributes attributes
    ) {
        var scored = Score(position, attributes);
        return (scored.Overall, scored.InPossession, scored.OutOfPossession);
    }

    private static Scored Score(string position, PlayerAttributes attributes) {
        var roleFamily = RoleFamilyOf(position);
        var physical = attributes.Physical;
        var mental = attributes.Mental;
        var technical = attributes.Technical;

        // With target 18 and elite 20, Pace 19 scores 85 + 1/2 * 15 = 92.5.
        var quickness = Average(
            ScoreTarget(physical.Pace, TargetPace, ElitePhysical),
            ScoreTarget(physical.Acceleration, TargetAcceleration, ElitePhysical)
        );

        var gameReading = Average(
            ScoreTarget(mental.WorkRate, TargetWorkRate, SolidSecondary),
            ScoreTarget(mental.Anticipation, TargetAnticipation, SolidSecondary)
        );

        // Central defenders and goalkeepers need 15 to earn 85 instead of 10; no elite value is
        // passed, so 20 is needed for 100.
        var jumpingReachTarget = NeedsHigherJumpingReach(roleFamily)
            ? TargetJumpingReachDefender
            : TargetJumpingReach;
        var jumpingReach = ScoreTarget(physical.JumpingReach, jumpingReachTarget);

        var dribblingTarget = NeedsHigherDribbling(roleFamily)
            ? TargetDribblingWidePlayersAndSecondStriker
            : TargetDribbling;
        // A missing technical block scores dribbling as 0, which lowers ball-carrying instead of
        // failing.
        var ballCarrying = Average(
            ScoreTarget(technical?.Dribbling ?? 0, dribblingTarget),
            ScoreTarget(physical.Balance, TargetBalance, SolidSecondary)
        );

        var floorSecurity = Average(
            ScoreFloor(mental.WorkRate, MinimumWorkRate),
            ScoreFloor(physical.Agility, MinimumAgility),
            ScoreFloor(mental.Concentration, MinimumConcentration),
            ScoreFloor(physical.Stamina, MinimumStamina)
        );

        // The penalty applies in full to overall and out-of-possession, and at half weight to
        // in-possession.
        var floorPenalty = CalculateFloorPenalty(attributes);
        // Constants are reused here as plain weights: dribbling 20, balance 10 and anticipation
        // 15, which with 55 for quickness total 100.
        var inPossessionRaw = WeightedAverage(
            (quickness, 55),
            (ScoreTarget(technical?.Dribbling ?? 0, dribblingTarget), ElitePhysical),
            (ScoreTarget(physical.Balance, TargetBalance, SolidSecondary), TargetBalance),
            (ScoreTarget(mental.Anticipation, TargetAnticipation, SolidSecondary), SolidSecondary)
        );
        // Weights total 100 (45 + 15 + 15 + 10 + 10 + 5).
        var outOfPossessionRaw = WeightedAverage(
            (quickness, 45),
            (ScoreTarget(mental.WorkRate, TargetWorkRate, SolidSecondary), SolidSecondary),
            (ScoreTarget(mental.Anticipation, TargetAnticipation, SolidSecondary), SolidSecondary),
            (ScoreFloor(mental.Concentration, MinimumConcentration), 10),
            (ScoreFloor(physical.Stamina, MinimumStamina), 10),
            (jumpingReach, 5)
        );
        // Weights total 100, so the raw value stays within 0–100 before the penalty; e.g. every
        // part at 85 with a penalty of 12 gives 73.
        var overallRaw = WeightedAverage(
            (quickness, 55),
            (gameReading, 15),
            (jumpingReach, 15),
            (ballCarrying, 15)
        ) - floorPenalty;

        return new Scored(
            RoundScore(overallRaw),
            RoundScore(inPossessionRaw - floorPenalty * 0.5),
            RoundScore(outOfPossessionRaw - floorPenalty),
            roleFamily,
            floorPenalty,
            quickness,
            gameReading,
            jumpingReach,
            ballCarrying,
            floorSecurity
        );
    }

    private static AutumnRoleFamily RoleFamilyOf(string position) {
        // A null position skips the cache, because ConcurrentDictionary rejects null keys.
        if (position is null) {
            return ClassifyRoleFamily(position!);
        }

        if (RoleFamilies.TryGetValue(position, out var cached)) {
            return cached;
        }

        var roleFamily = ClassifyRoleFamily(position);
        if (RoleFamilies.Count < MaxRememberedPositions) {
            RoleFamilies.TryAdd(position, roleFamily);
        }

        return roleFamily;
    }

    /// <summary>
    /// Substring tests run in a fixed order and the first match wins, so the order matters. "am c"
    /// also contains "m c", so the attacking midfielder test must come before the central one.
    /// "inside forward" is caught as a wide attacker before the striker test sees "forward".
    /// </summary>
    public static AutumnRoleFamily ClassifyRoleFamily(string position) {
        var normalized = Normalize(position);

        if (ContainsAny(normalized, "goalkeeper", "gk")) {
            return AutumnRoleFamily.Goalkeeper;
        }

        if (ContainsAny(normalized, "central defender", "centre back", "center back", "d c", "dc", "cb")) {
            return AutumnRoleFamily.CentralDefender;
        }

        if (ContainsAny(normalized, "defensive midfielder", "dm", "midfielder defensive")) {
            return AutumnRoleFamily.DefensiveMidfielder;
        }

        if (ContainsAny(normalized, "wing back", "full back", "wb", "fb", "d l", "d r")) {
            return AutumnRoleFamily.WingBack;
        }

        if (ContainsAny(normalized, "inside forward", "inverted winger", "winger", "am l", "am r", "m l", "m r")) {
            return AutumnRoleFamily.WideAttacker;
        }

        if (ContainsAny(normalized, "attacking midfielder", "midfielder attacking", "am c", "amc")) {
            return AutumnRoleFamily.AttackingMidfielder;
        }

        if (ContainsAny(normalized, "central midfielder", "midfielder centre", "midfielder center", "m c", "cm")) {
            return AutumnRoleFamily.CentralMidfielder;
        }

        if (ContainsAny(normalized, "striker", "forward", "st", "ss")) {
            return AutumnRoleFamily.Striker;
        }

        return AutumnRoleFamily.Generic;
    }

    private static bool NeedsHigherJumpingReach(AutumnRoleFamily roleFamily) =>
        roleFamily is AutumnRoleFamily.CentralDefender or AutumnRoleFamily.Goalkeeper;

    private static bool NeedsHigherDribbling(AutumnRoleFamily roleFamily) =>
        roleFamily is AutumnRoleFamily.Striker or AutumnRoleFamily.WideAttacker
        or AutumnRoleFamily.WingBack or AutumnRoleFamily.AttackingMidfielder;

    /// <summary>
    /// Linear from 0 to 85 up to the target, then from 85 to 100 up to elite, and 100 at or above
    /// elite. E.g. WorkRate 12 with target 10 and elite 15 gives 85 + 2/5 * 15 = 91. Testing elite
    /// first avoids dividing by zero when target equals elite.
    /// </summary>
    private static double ScoreTarget(int value, int target, int elite = ElitePhysical) {
        value = Math.Clamp(value, 0, ElitePhysical);
        if (value >= elite) {
            return 100;
        }

        if (value >= target) {
            return 85 + (value - target) / (double)(elite - target) * 15;
        }

        return value / (double)target * 85;
    }

    /// <summary>
    /// Full marks at or above the minimum, otherwise a proportional score; e.g. Stamina 3 against 6
    /// gives 50.
    /// </summary>
    private static double ScoreFloor(int value, int minimum) {
        value = Math.Clamp(value, 0, ElitePhysical);
        return value >= minimum ? 100 : value / (double)minimum * 100;
    }

    /// <summary>
    /// Only shortfalls count; a surplus in one attribute does not offset a deficit in another.
    /// </summary>
    private static int CalculateFloorPenalty(PlayerAttributes attributes) {
        var penalty =
            Math.Max(0, MinimumWorkRate - attributes.Mental.WorkRate) +
            Math.Max(0, MinimumAgility - attributes.Physical.Agility) +
            Math.Max(0, MinimumConcentration - attributes.Mental.Concentration) +
            Math.Max(0, MinimumStamina - attributes.Physical.Stamina);

        return Math.Min(MaximumFloorPenalty, penalty * FloorPenaltyPerPoint);
    }

    /// <summary>
    /// Gives at most four warnings, in fixed order, one for each attribute strictly below its
    /// minimum; an empty list means no shortfall.
    /// </summary>
    private static IReadOnlyList<string> BuildWarnings(PlayerAttributes attributes) {
        var warnings = new List<string>();
        AddFloorWarning(warnings, "Work Rate", attributes.Mental.WorkRate, MinimumWorkRate);
        AddFloorWarning(warnings, "Agility", attributes.Physical.Agility, MinimumAgility);
        AddFloorWarning(warnings, "Concentration", attributes.Mental.Concentration, MinimumConcentration);
        AddFloorWarning(warnings, "Stamina", attributes.Physical.Stamina, MinimumStamina);
        return warnings;
    }

    private static void AddFloorWarning(List<string> warnings, string attribute, int value, int minimum) {
        if (value < minimum) {
            warnings.Add($"{attribute} is below Kestrel's minimum {minimum} floor.");
        }
    }

    private static double Average(params double[] values) => values.Average();

    /// <summary>
    /// Divides by the summed weights; every caller passes only positive weights, so the total is
    /// never zero.
    /// </summary>
    private static double WeightedAverage(params (double Score, int Weight)[] weightedScores) {
        var totalWeight = weightedScores.Sum(item => item.Weight);
        return weightedScores.Sum(item => item.Score * item.Weight) / totalWeight;
    }

    /// <summary>
    /// Math.Round defaults to banker's rounding (92.5 becomes 92), and the clamp turns penalised
    /// negative values into 0.
    /// </summary>
    private static int RoundScore(double score) => Math.Clamp((int)Math.Round(score), 0, 100);

    private static bool ContainsAny(string value, params string[] candidates) =>
        candidates.Any(value.Contains);

    /// <summary>
    /// Lowercases the text, turns every character that is not a letter or digit into a space, and
    /// collapses the spaces, so "D/AM (C)" becomes "d am c" and matches the "am c" test.
    /// </summary>
    private static string Normalize(string value) {
        var normalized = value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : ' ');
        var words = new string(normalized.ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(' ', words);
    }

    /// <summary>
    /// Holds the rounded totals together with the unrounded component values, so that
    /// CalculateScore can round the components itself.
    /// </summary>
    private readonly record struct Scored(
        int Overall,
        int InPossession,
        int OutOfPossession,
        AutumnRoleFamily RoleFamily,
        int FloorPenalty,
        double Quickness,
        double GameReading,
        double JumpingReach,
        double BallCarrying,
        double FloorSecurity
    );
}
