/*
 * Tiers this role's attribute names with eleven primaries shared by
 * WideCoveringDefensiveMidfielder. The two roles differ only in where Strength sits and in the
 * tertiary Flair.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideCoveringCentralMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Composure", "Agility"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Vision", "Strength"];
}
