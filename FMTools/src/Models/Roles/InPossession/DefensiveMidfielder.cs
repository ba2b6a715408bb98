/*
 * Lists the in-possession DefensiveMidfielder role's attribute names in tiers of 12, 4 and 3,
 * rebuilt as new arrays on every read.
 */
namespace FMTools.Models.Roles.InPossession;

public class DefensiveMidfielder : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Marking", "Passing", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Stamina", "Strength"];
    public override string[] SecondaryAttributes => ["Technique", "Composure", "Vision", "Balance"];
    public override string[] TertiaryAttributes => ["Aggression", "Pace", "Acceleration"];
}
