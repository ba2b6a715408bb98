/*
 * Lists the FreeRole attribute names in tiers of 11, 5 and 3, placing Teamwork, WorkRate and
 * Stamina tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class FreeRole : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "Flair", "OffTheBall", "Vision", "Agility"];
    public override string[] SecondaryAttributes => ["Finishing", "LongShots", "Acceleration", "Balance", "Pace"];
    public override string[] TertiaryAttributes => ["Teamwork", "WorkRate", "Stamina"];
}
