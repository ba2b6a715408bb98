/*
 * Lists ten primary attribute names ending in Balance and Stamina, then four secondary and three
 * tertiary. ScreeningDefensiveMidfielder is the same with Stamina and Strength exchanged.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class ScreeningCentralMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Balance", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Composure", "Strength"];

    public override string[] TertiaryAttributes =>
        ["Vision", "Pace", "Acceleration"];
}
