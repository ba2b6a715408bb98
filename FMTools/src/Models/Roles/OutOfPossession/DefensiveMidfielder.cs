/*
 * Tiers this role's attribute names. Compared with CentralMidfielder, Strength joins primary,
 * Balance replaces Vision in secondary, and Vision and Acceleration join Dribbling as tertiary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class DefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Passing", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["FirstTouch", "Composure", "Balance", "Pace"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Vision", "Acceleration"];
}
