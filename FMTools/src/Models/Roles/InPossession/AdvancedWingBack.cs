/*
 * Lists the AdvancedWingBack role's attribute names in three tiers of 13, 5 and 3, including
 * defensive Marking and Tackling only as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class AdvancedWingBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Decisions", "Flair", "OffTheBall", "WorkRate", "Acceleration", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Marking", "Tackling", "Composure", "Teamwork", "Agility"];
    public override string[] TertiaryAttributes => ["Vision", "Balance", "Strength"];
}
