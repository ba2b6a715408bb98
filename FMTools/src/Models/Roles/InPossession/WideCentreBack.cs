/*
 * Lists the in-possession WideCentreBack role's attribute names in tiers of 12, 5 and 3, with
 * Heading only secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class WideCentreBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Marking", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Positioning", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Heading", "Decisions", "OffTheBall", "Teamwork", "Acceleration"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Strength"];
}
