/*
 * Lists the InsideOutletWinger role's attribute names in tiers of 11, 4 and 3, in the same
 * three-tier form as the in-possession roles.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class InsideOutletWinger : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Finishing", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["LongShots", "Teamwork", "Vision", "WorkRate"];
    public override string[] TertiaryAttributes => ["Crossing", "Flair", "Strength"];
}
