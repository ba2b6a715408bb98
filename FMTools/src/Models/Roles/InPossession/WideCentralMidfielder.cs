/*
 * Lists the WideCentralMidfielder role's attribute names in tiers of 12, 5 and 3, with Crossing
 * and Tackling both primary.
 */
namespace FMTools.Models.Roles.InPossession;

public class WideCentralMidfielder : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Anticipation", "Decisions", "OffTheBall", "Teamwork", "WorkRate", "Stamina"];
    public override string[] SecondaryAttributes => ["Composure", "Positioning", "Vision", "Acceleration", "Pace"];
    public override string[] TertiaryAttributes => ["Flair", "Balance", "Strength"];
}
