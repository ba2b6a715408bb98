/*
 * Lists the HalfBack role's attribute names in tiers of 12, 5 and 3, with Heading secondary and
 * JumpingReach tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class HalfBack : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Marking", "Passing", "Tackling", "Anticipation", "Composure", "Concentration", "Decisions", "Positioning", "Teamwork", "Vision", "Strength"];
    public override string[] SecondaryAttributes => ["Heading", "Technique", "WorkRate", "Balance", "Stamina"];
    public override string[] TertiaryAttributes => ["Aggression", "Pace", "JumpingReach"];
}
