/*
 * Supplies this role's attribute names in three tiers: ten primary, five secondary and three
 * tertiary. Each expression-bodied getter returns a freshly built array on every access.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class AttackingMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Passing", "Tackling", "Anticipation", "Concentration", "Decisions", "OffTheBall", "Teamwork", "WorkRate", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["FirstTouch", "Composure", "Vision", "Acceleration", "Pace"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Flair", "Strength"];
}
