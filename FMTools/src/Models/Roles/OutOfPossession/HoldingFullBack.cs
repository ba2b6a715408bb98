/*
 * Tiers this role's attribute names. Compared with FullBack, it adds FirstTouch, Passing and
 * Composure to primary, while WorkRate, Pace and Stamina sit in secondary instead.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class HoldingFullBack : Role
{
    public override string[] PrimaryAttributes =>
        ["FirstTouch", "Marking", "Passing", "Tackling", "Anticipation", "Composure", "Concentration", "Decisions", "Positioning", "Teamwork", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Technique", "WorkRate", "Balance", "Pace", "Stamina"];

    public override string[] TertiaryAttributes =>
        ["Crossing", "Dribbling", "Vision", "Acceleration"];
}
