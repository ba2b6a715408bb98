/*
 * Nearly matches Winger's primaries, with Composure where Winger has Anticipation. Marking and
 * Tackling drop to secondary, and the tertiary tier matches WideMidfielder's.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class WideOutletWideMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Acceleration", "Pace"];

    public override string[] SecondaryAttributes =>
        ["Marking", "Tackling", "WorkRate", "Stamina"];

    public override string[] TertiaryAttributes =>
        ["Flair", "Vision", "Strength"];
}
