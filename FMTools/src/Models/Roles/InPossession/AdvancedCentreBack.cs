/*
 * Lists the AdvancedCentreBack role's attribute names in three tiers: 14 primary, 6 secondary and
 * 3 tertiary, returned as a new array on each read.
 */
namespace FMTools.Models.Roles.InPossession;

public class AdvancedCentreBack : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Heading", "Marking", "Passing", "Tackling", "Technique", "Anticipation", "Bravery", "Composure", "Decisions", "Positioning", "Pace", "Strength"];
    public override string[] SecondaryAttributes => ["Aggression", "Concentration", "OffTheBall", "Teamwork", "Acceleration", "JumpingReach"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Balance"];
}
