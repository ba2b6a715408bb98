/*
 * Shares WideCentreBack's secondary tier. Its twelve primaries add Aggression and Bravery but omit
 * Stamina, and Vision replaces Crossing in the tertiary tier.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class StoppingWideCentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Aggression", "Anticipation", "Bravery", "Concentration", "Decisions", "Positioning", "Teamwork", "Acceleration", "Pace", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Heading", "Composure", "WorkRate", "JumpingReach"];

    public override string[] TertiaryAttributes =>
        ["Passing", "Technique", "Vision"];
}
