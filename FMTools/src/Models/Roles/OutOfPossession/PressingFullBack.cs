/*
 * Tiers this role's attribute names as twelve primary, six secondary including Crossing and
 * OffTheBall, and three tertiary. Here Strength sits in secondary rather than primary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class PressingFullBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Decisions", "Positioning", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Crossing", "Passing", "Technique", "Composure", "OffTheBall", "Strength"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Vision", "Balance"];
}
