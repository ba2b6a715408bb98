/*
 * Lists the OverlappingCentreBack role's attribute names in tiers of 12, 5 and 3, with Heading and
 * Marking as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class OverlappingCentreBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Heading", "Marking", "Positioning", "Teamwork", "Acceleration"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Strength"];
}
