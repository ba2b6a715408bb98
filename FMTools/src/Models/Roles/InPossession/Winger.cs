/*
 * Lists the Winger role's attribute names in tiers of 12, 5 and 3, with Finishing secondary and
 * LongShots tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class Winger : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Decisions", "Flair", "OffTheBall", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["Finishing", "Composure", "Vision", "WorkRate", "Stamina"];
    public override string[] TertiaryAttributes => ["LongShots", "Teamwork", "Strength"];
}
