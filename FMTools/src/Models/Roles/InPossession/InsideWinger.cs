/*
 * Lists the InsideWinger role's attribute names in tiers of 13, 4 and 3; it has the InsideForward
 * primaries plus Decisions.
 */
namespace FMTools.Models.Roles.InPossession;

public class InsideWinger : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "Finishing", "FirstTouch", "LongShots", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["Flair", "Vision", "WorkRate", "Balance"];
    public override string[] TertiaryAttributes => ["Crossing", "Teamwork", "Strength"];
}
