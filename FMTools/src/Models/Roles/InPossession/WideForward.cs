/*
 * Lists the WideForward role's attribute names in tiers of 11, 4 and 3, with Crossing only
 * secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class WideForward : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "Finishing", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Acceleration", "Pace"];
    public override string[] SecondaryAttributes => ["Crossing", "Flair", "Vision", "Agility"];
    public override string[] TertiaryAttributes => ["WorkRate", "Stamina", "Strength"];
}
