/*
 * Lists eleven primary names, four secondary and three tertiary. Heading, JumpingReach and
 * Strength are primary for CentralOutletCentreForward but sit in this role's tertiary tier.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class SplittingOutletCentreForward : Role
{
    public override string[] PrimaryAttributes =>
        ["Dribbling", "Finishing", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Acceleration", "Agility", "Pace"];

    public override string[] SecondaryAttributes =>
        ["Teamwork", "Vision", "WorkRate", "Stamina"];

    public override string[] TertiaryAttributes =>
        ["Heading", "JumpingReach", "Strength"];
}
