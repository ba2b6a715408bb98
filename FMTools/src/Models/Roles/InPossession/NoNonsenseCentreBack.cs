/*
 * Lists the NoNonsenseCentreBack role's attribute names in tiers of 10, 4 and 4, placing Passing,
 * Technique and Composure tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class NoNonsenseCentreBack : Role
{
    public override string[] PrimaryAttributes => ["Heading", "Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Concentration", "Positioning", "JumpingReach", "Strength"];
    public override string[] SecondaryAttributes => ["FirstTouch", "Decisions", "Teamwork", "Pace"];
    public override string[] TertiaryAttributes => ["Passing", "Technique", "Composure", "Acceleration"];
}
