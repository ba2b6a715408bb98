/*
 * Groups this role's attribute names into primary, secondary and tertiary arrays, with nine
 * primary names. Every getter call allocates a new array, so editing a result changes nothing
 * else.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CentralOutletAttackingMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Dribbling", "Marking", "WorkRate", "Balance"];

    public override string[] TertiaryAttributes =>
        ["Finishing", "Flair", "Pace"];
}
