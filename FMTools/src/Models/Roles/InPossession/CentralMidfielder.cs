/*
 * Lists the CentralMidfielder role's attribute names in tiers of 12, 5 and 3, each array newly
 * built whenever the property is read.
 */
namespace FMTools.Models.Roles.InPossession;

public class CentralMidfielder : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "WorkRate", "Stamina"];
    public override string[] SecondaryAttributes => ["Dribbling", "LongShots", "Positioning", "Acceleration", "Pace"];
    public override string[] TertiaryAttributes => ["Flair", "Balance", "Strength"];
}
