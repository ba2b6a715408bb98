/*
 * Lists the TargetForward role's attribute names in tiers of 10, 4 and 3, with Dribbling,
 * Acceleration and Pace tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class TargetForward : Role
{
    public override string[] PrimaryAttributes => ["Finishing", "FirstTouch", "Heading", "Anticipation", "Bravery", "Composure", "OffTheBall", "Teamwork", "JumpingReach", "Strength"];
    public override string[] SecondaryAttributes => ["Passing", "Technique", "Decisions", "Balance"];
    public override string[] TertiaryAttributes => ["Dribbling", "Acceleration", "Pace"];
}
