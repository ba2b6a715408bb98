/*
 * Lists the WideMidfielder role's attribute names in tiers of 12, 5 and 3, returned as new arrays
 * per read.
 */
namespace FMTools.Models.Roles.InPossession;

public class WideMidfielder : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Decisions", "OffTheBall", "Teamwork", "WorkRate", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Marking", "Anticipation", "Composure", "Acceleration", "Balance"];
    public override string[] TertiaryAttributes => ["Flair", "Vision", "Strength"];
}
