/*
 * Shares WideCoveringCentralMidfielder's primaries. Strength is raised to secondary, giving five
 * names there, and Flair takes its tertiary place after Dribbling and Vision.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideCoveringDefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Composure", "Agility", "Strength"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Vision", "Flair"];
}
