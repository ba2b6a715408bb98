/*
 * Lists the SecondStriker role's attribute names in tiers of 12, 4 and 3, each array rebuilt on
 * read.
 */
namespace FMTools.Models.Roles.InPossession;

public class SecondStriker : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "Finishing", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["Flair", "Vision", "Balance", "Stamina"];
    public override string[] TertiaryAttributes => ["LongShots", "Teamwork", "Strength"];
}
