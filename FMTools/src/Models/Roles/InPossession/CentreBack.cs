/*
 * Lists the in-possession CentreBack role's attribute names in tiers of 11, 4 and 3, with
 * Technique only tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class CentreBack : Role
{
    public override string[] PrimaryAttributes => ["Heading", "Marking", "Passing", "Tackling", "Anticipation", "Bravery", "Concentration", "Decisions", "Positioning", "JumpingReach", "Strength"];
    public override string[] SecondaryAttributes => ["FirstTouch", "Composure", "Teamwork", "Pace"];
    public override string[] TertiaryAttributes => ["Technique", "Aggression", "Acceleration"];
}
