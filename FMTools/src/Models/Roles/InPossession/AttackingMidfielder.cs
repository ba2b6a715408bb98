/*
 * Lists the AttackingMidfielder role's attribute names in tiers of 10, 5 and 3; its secondary list
 * matches the FalseNine role's exactly.
 */
namespace FMTools.Models.Roles.InPossession;

public class AttackingMidfielder : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "LongShots", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Vision"];
    public override string[] SecondaryAttributes => ["Finishing", "Flair", "Acceleration", "Agility", "Balance"];
    public override string[] TertiaryAttributes => ["WorkRate", "Pace", "Stamina"];
}
