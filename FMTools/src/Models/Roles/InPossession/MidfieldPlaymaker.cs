/*
 * Lists the MidfieldPlaymaker role's attribute names in tiers of 10, 5 and 3, each newly built
 * whenever read.
 */
namespace FMTools.Models.Roles.InPossession;

public class MidfieldPlaymaker : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "Flair", "OffTheBall", "Teamwork", "Vision"];
    public override string[] SecondaryAttributes => ["Dribbling", "LongShots", "Tackling", "WorkRate", "Stamina"];
    public override string[] TertiaryAttributes => ["Finishing", "Acceleration", "Pace"];
}
