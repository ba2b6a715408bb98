/*
 * Names ten primary, four secondary and three tertiary attributes for this role. Each tier is an
 * override of Role that returns a new array per read.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CentreForward : Role
{
    public override string[] PrimaryAttributes =>
        ["Finishing", "FirstTouch", "Heading", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "JumpingReach", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Passing", "WorkRate", "Pace", "Balance"];

    public override string[] TertiaryAttributes =>
        ["Technique", "Vision", "Acceleration"];
}
