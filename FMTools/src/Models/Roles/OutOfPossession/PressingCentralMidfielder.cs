/*
 * Tiers this role's attribute names, with Aggression, Bravery, Acceleration and Pace among eleven
 * primaries. Concentration and Positioning sit among the five secondary names.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class PressingCentralMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Decisions", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Concentration", "Positioning", "Composure"];

    public override string[] TertiaryAttributes =>
        ["Vision", "Technique", "Strength"];
}
