/*
 * Lists the FalseNine role's attribute names in tiers of 10, 5 and 3; its primary and secondary
 * lists match AttackingMidfielder's apart from LongShots.
 */
namespace FMTools.Models.Roles.InPossession;

public class FalseNine : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision"];
    public override string[] SecondaryAttributes => ["Finishing", "Flair", "Acceleration", "Agility", "Balance"];
    public override string[] TertiaryAttributes => ["LongShots", "Pace", "Strength"];
}
