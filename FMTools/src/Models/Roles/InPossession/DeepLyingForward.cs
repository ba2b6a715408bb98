/*
 * Lists the DeepLyingForward role's attribute names in tiers of 10, 4 and 3, with Strength and
 * Balance as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class DeepLyingForward : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Finishing", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision"];
    public override string[] SecondaryAttributes => ["Dribbling", "LongShots", "Strength", "Balance"];
    public override string[] TertiaryAttributes => ["Flair", "Acceleration", "Pace"];
}
