/*
 * Returns this role's attribute names as eleven primary, five secondary and four tertiary entries.
 * Each getter builds a fresh array from its collection expression.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class FullBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Pace", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Crossing", "Passing", "Bravery", "Composure", "Acceleration"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "OffTheBall", "Vision", "Agility"];
}
