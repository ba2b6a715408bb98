/*
 * Follows CentreBack but puts Aggression in primary where Teamwork was. Teamwork moves to
 * secondary, and Acceleration moves to tertiary in place of Technique.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class StoppingCentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Heading", "Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Concentration", "Decisions", "Positioning", "JumpingReach", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Composure", "Teamwork", "Pace"];

    public override string[] TertiaryAttributes =>
        ["Passing", "FirstTouch", "Acceleration"];
}
