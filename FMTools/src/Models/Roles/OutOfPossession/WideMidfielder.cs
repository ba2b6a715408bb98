/*
 * Lists eleven primary names led by Crossing, four secondary including Concentration and
 * Acceleration, and three tertiary. Each tier is rebuilt as a new array per read.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Crossing", "Marking", "Passing", "Tackling", "Anticipation", "Decisions", "Positioning", "Teamwork", "WorkRate", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Dribbling", "FirstTouch", "Concentration", "Acceleration"];

    public override string[] TertiaryAttributes =>
        ["Flair", "Vision", "Strength"];
}
