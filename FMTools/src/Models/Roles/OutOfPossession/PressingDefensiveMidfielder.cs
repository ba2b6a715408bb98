/*
 * Lists the same eleven primaries as PressingCentralMidfielder, plus Strength. FirstTouch moves
 * down to tertiary beside Dribbling and Vision, and each getter builds a fresh array.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class PressingDefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Decisions", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Passing", "Composure", "Concentration", "Positioning"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "FirstTouch", "Vision"];
}
