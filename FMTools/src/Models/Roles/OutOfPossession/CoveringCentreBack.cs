/*
 * Tiers this role's attribute names. Unlike CentreBack, Acceleration, Pace and Agility are
 * primary, while Heading, Teamwork and JumpingReach drop to secondary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CoveringCentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Acceleration", "Pace", "Agility", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Heading", "Composure", "Teamwork", "JumpingReach"];

    public override string[] TertiaryAttributes =>
        ["Passing", "FirstTouch", "Balance"];
}
