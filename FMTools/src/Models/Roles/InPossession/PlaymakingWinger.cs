/*
 * Lists the PlaymakingWinger role's attribute names in tiers of 12, 5 and 3, with Stamina placed
 * tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class PlaymakingWinger : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "Flair", "OffTheBall", "Vision", "Acceleration", "Agility"];
    public override string[] SecondaryAttributes => ["Finishing", "LongShots", "Teamwork", "WorkRate", "Pace"];
    public override string[] TertiaryAttributes => ["Stamina", "Balance", "Strength"];
}
