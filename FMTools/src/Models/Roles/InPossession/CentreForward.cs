/*
 * Lists the CentreForward role's attribute names in tiers of 10, 5 and 3, pairing Heading and
 * JumpingReach with Finishing as primary.
 */
namespace FMTools.Models.Roles.InPossession;

public class CentreForward : Role
{
    public override string[] PrimaryAttributes => ["Finishing", "FirstTouch", "Heading", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "JumpingReach", "Strength"];
    public override string[] SecondaryAttributes => ["Dribbling", "Passing", "Balance", "Acceleration", "Pace"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "WorkRate"];
}
