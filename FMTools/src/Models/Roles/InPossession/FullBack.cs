/*
 * Lists the in-possession FullBack role's attribute names in tiers of 11, 6 and 4, each tier a
 * fresh array per read.
 */
namespace FMTools.Models.Roles.InPossession;

public class FullBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "FirstTouch", "Marking", "Passing", "Tackling", "Anticipation", "Positioning", "Teamwork", "WorkRate", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Dribbling", "Technique", "Composure", "Decisions", "OffTheBall", "Acceleration"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Aggression", "Strength"];
}
