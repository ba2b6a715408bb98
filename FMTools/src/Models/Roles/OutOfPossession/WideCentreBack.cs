/*
 * Lists eleven primary names, including Acceleration, Pace and Stamina. Heading, Composure,
 * WorkRate and JumpingReach are secondary, and Passing, Crossing and Technique are tertiary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideCentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "Acceleration", "Pace", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Heading", "Composure", "WorkRate", "JumpingReach"];

    public override string[] TertiaryAttributes =>
        ["Passing", "Crossing", "Technique"];
}
