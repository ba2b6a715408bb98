/*
 * Lists the Poacher role's attribute names in tiers of 9, 4 and 3, with Passing only tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class Poacher : Role
{
    public override string[] PrimaryAttributes => ["Finishing", "FirstTouch", "Anticipation", "Composure", "Concentration", "OffTheBall", "Acceleration", "Pace", "Agility"];
    public override string[] SecondaryAttributes => ["Dribbling", "Technique", "Decisions", "Balance"];
    public override string[] TertiaryAttributes => ["Passing", "Teamwork", "Strength"];
}
