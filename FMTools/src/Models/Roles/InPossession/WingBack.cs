/*
 * Lists the in-possession WingBack role's attribute names in tiers of 12, 6 and 4, with Marking
 * and Positioning as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class WingBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "OffTheBall", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Marking", "Anticipation", "Composure", "Decisions", "Positioning", "Agility"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Balance", "Strength"];
}
