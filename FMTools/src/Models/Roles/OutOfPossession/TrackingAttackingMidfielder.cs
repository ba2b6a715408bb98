/*
 * Repeats PressingCentralMidfielder's eleven primaries. Composure moves down to tertiary, where it
 * joins Dribbling and Vision instead of Technique and Strength.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class TrackingAttackingMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Decisions", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Concentration", "Positioning"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Vision", "Composure"];
}
