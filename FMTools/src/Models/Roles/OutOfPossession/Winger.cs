/*
 * Tiers this role's attribute names as eleven primaries including Crossing and Dribbling,
 * secondary Composure, Flair, WorkRate and Stamina, and Finishing among the tertiary three.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class Winger : Role
{
    public override string[] PrimaryAttributes =>
        ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Decisions", "OffTheBall", "Teamwork", "Acceleration", "Pace"];

    public override string[] SecondaryAttributes =>
        ["Composure", "Flair", "WorkRate", "Stamina"];

    public override string[] TertiaryAttributes =>
        ["Finishing", "Vision", "Strength"];
}
