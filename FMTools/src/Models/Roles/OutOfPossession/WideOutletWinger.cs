/*
 * Lists the WideOutletWinger role's attribute names in tiers of 11, 4 and 3, with Marking only
 * secondary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideOutletWinger : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Acceleration", "Pace"];
    public override string[] SecondaryAttributes => ["Marking", "WorkRate", "Stamina", "Vision"];
    public override string[] TertiaryAttributes => ["Finishing", "Flair", "Strength"];
}
