/*
 * Lists the DeepLyingPlaymaker role's attribute names in tiers of 9, 5 and 4, with Marking and
 * Tackling as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class DeepLyingPlaymaker : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "Positioning", "Teamwork", "Vision"];
    public override string[] SecondaryAttributes => ["Marking", "Tackling", "Concentration", "WorkRate", "Balance"];
    public override string[] TertiaryAttributes => ["Dribbling", "Flair", "Acceleration", "Stamina"];
}
