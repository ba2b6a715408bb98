/*
 * Lists the InsideForward role's attribute names in tiers of 12, 4 and 3, placing LongShots
 * primary and Crossing tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class InsideForward : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "Finishing", "FirstTouch", "LongShots", "Passing", "Technique", "Anticipation", "Composure", "OffTheBall", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["Decisions", "Flair", "Vision", "Balance"];
    public override string[] TertiaryAttributes => ["Crossing", "Teamwork", "Strength"];
}
