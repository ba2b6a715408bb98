/*
 * Lists eleven primary attribute names, including FirstTouch, Composure and Vision, then four
 * secondary and three tertiary. A new array is built whenever a tier is read.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class DroppingDefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["FirstTouch", "Marking", "Passing", "Tackling", "Anticipation", "Composure", "Concentration", "Decisions", "Positioning", "Teamwork", "Vision"];

    public override string[] SecondaryAttributes =>
        ["Technique", "WorkRate", "Balance", "Strength"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Pace", "Acceleration"];
}
