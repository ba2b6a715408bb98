/*
 * Mirrors ScreeningCentralMidfielder tier for tier, except that Strength is primary and Stamina is
 * secondary. All three getters return new arrays on each access.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class ScreeningDefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Balance", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Passing", "FirstTouch", "Composure", "Stamina"];

    public override string[] TertiaryAttributes =>
        ["Vision", "Pace", "Acceleration"];
}
