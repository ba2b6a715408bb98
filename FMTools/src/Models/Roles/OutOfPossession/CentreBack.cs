/*
 * Lists this role's attribute names in three tiers of eleven primary, three secondary and three
 * tertiary. Every access builds a new string array from the collection expression.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Heading", "Marking", "Tackling", "Anticipation", "Bravery", "Concentration", "Decisions", "Positioning", "Teamwork", "JumpingReach", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Composure", "Pace", "Acceleration"];

    public override string[] TertiaryAttributes =>
        ["Passing", "FirstTouch", "Technique"];
}
