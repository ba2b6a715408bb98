/*
 * Lists the InsideWingBack role's attribute names in tiers of 12, 6 and 3, with Marking and
 * Positioning only secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class InsideWingBack : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "WorkRate"];
    public override string[] SecondaryAttributes => ["Crossing", "Marking", "Positioning", "Acceleration", "Pace", "Stamina"];
    public override string[] TertiaryAttributes => ["Flair", "Aggression", "Strength"];
}
