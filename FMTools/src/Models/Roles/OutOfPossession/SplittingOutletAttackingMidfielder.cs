/*
 * Tiers this role's attribute names, with eleven primaries including Dribbling, Passing, Vision
 * and Pace. Marking and Tackling appear only in the tertiary tier, beside Strength.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class SplittingOutletAttackingMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Dribbling", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "Acceleration", "Pace"];

    public override string[] SecondaryAttributes =>
        ["Finishing", "Flair", "WorkRate", "Agility"];

    public override string[] TertiaryAttributes =>
        ["Marking", "Tackling", "Strength"];
}
