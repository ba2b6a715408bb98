/*
 * Lists attribute names for this role by tier. It matches AttackingMidfielder except that
 * Positioning replaces OffTheBall and the secondary tier drops Acceleration.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CentralMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Passing", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["FirstTouch", "Composure", "Vision", "Pace"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Flair", "Strength"];
}
