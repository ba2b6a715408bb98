/*
 * Computes minimum attribute values for a position summary and a target score out of 100. It
 * starts from floors of 6 for work rate, agility, concentration and stamina. It then raises pace,
 * acceleration, work rate, anticipation, balance, jumping reach and dribbling to values from
 * Invert, keeping the higher of the old and new value each time. The role family picked from the
 * summary raises the jumping reach target for central defenders and defensive midfielders. It
 * raises the dribbling target for wide, central, attacking and striker families.
 */
using FMTools.Models.TacticScores;
using FMTools.Projection;

namespace FMTools.Builder;

public static class TacticScoreFloors
{
    private const int Pace = 18;
    private const int Acceleration = 18;
    private const int Elite = 20;
    private const int WorkRate = 10;
    private const int Anticipation = 10;
    private const int Balance = 10;
    private const int SolidSecondary = 15;
    private const int JumpingReach = 10;
    private const int JumpingReachDefender = 15;
    private const int Dribbling = 10;
    private const int DribblingWide = 14;

    private const int MinimumWorkRate = 6;
    private const int MinimumAgility = 6;
    private const int MinimumConcentration = 6;
    private const int MinimumStamina = 6;

    public static Dictionary<AttributeType, int> For(string positionSummary, double targetScore100)
    {
        var family = Autumn4_5.ClassifyRoleFamily(positionSummary);
        // The score is clamped to 0–100, so out-of-range targets act like the nearest bound.
        var score = Math.Clamp(targetScore100, 0d, 100d);
        var floors = PenaltyFloorsOnly();

        Require(floors, AttributeType.Pace, Invert(score, Pace, Elite));
        Require(floors, AttributeType.Acceleration, Invert(score, Acceleration, Elite));
        Require(floors, AttributeType.WorkRate, Invert(score, WorkRate, SolidSecondary));
        Require(floors, AttributeType.Anticipation, Invert(score, Anticipation, SolidSecondary));
        Require(floors, AttributeType.Balance, Invert(score, Balance, SolidSecondary));

        var jumpingReach = family is AutumnRoleFamily.CentralDefender or AutumnRoleFamily.DefensiveMidfielder
            ? JumpingReachDefender
            : JumpingReach;
        Require(floors, AttributeType.JumpingReach, Invert(score, jumpingReach, Elite));

        var dribbling = family is AutumnRoleFamily.WingBack or AutumnRoleFamily.WideAttacker
            or AutumnRoleFamily.CentralMidfielder or AutumnRoleFamily.Striker
            or AutumnRoleFamily.AttackingMidfielder
            ? DribblingWide
            : Dribbling;
        Require(floors, AttributeType.Dribbling, Invert(score, dribbling, Elite));

        return floors;
    }

    public static Dictionary<AttributeType, int> PenaltyFloorsOnly()
        => new()
        {
            [AttributeType.WorkRate] = MinimumWorkRate,
            [AttributeType.Agility] = MinimumAgility,
            [AttributeType.Concentration] = MinimumConcentration,
            [AttributeType.Stamina] = MinimumStamina,
        };

    private static void Require(Dictionary<AttributeType, int> floors, AttributeType attribute, int value)
        => floors[attribute] = Math.Max(floors.GetValueOrDefault(attribute), value);

    /// <summary>
    /// The result rises linearly from 0 at score 0 to the target at 85, then from the target to the
    /// elite value at 100. For example, score 90 with target 18 and elite 20 gives 18 + 5/15 × 2 ≈
    /// 18.67, so 19. The small 1e-9 stops float noise from pushing an exact whole value, such as
    /// 5.0, up to 6.
    /// </summary>
    private static int Invert(double score, int target, int elite)
    {
        if (score <= 0d)
            return 0;

        var needed = score > 85d
            ? target + (score - 85d) / 15d * (elite - target)
            : score * target / 85d;
        return (int)Math.Clamp(Math.Ceiling(needed - 1e-9), 0d, 20d);
    }
}
