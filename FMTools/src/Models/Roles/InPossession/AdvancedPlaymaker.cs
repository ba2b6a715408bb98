/*
 * Lists the AdvancedPlaymaker role's attribute names in three tiers of 10, 5 and 3; every property
 * read builds a fresh array.
 */
namespace FMTools.Models.Roles.InPossession;

public class AdvancedPlaymaker : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "Flair", "OffTheBall", "Vision"];
    public override string[] SecondaryAttributes => ["LongShots", "Teamwork", "WorkRate", "Acceleration", "Agility"];
    public override string[] TertiaryAttributes => ["Finishing", "Pace", "Stamina"];
}
