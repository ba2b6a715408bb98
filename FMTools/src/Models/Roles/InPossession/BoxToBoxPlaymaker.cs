/*
 * Lists the BoxToBoxPlaymaker role's attribute names in tiers of 12, 5 and 3, with Vision primary
 * and Anticipation secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class BoxToBoxPlaymaker : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "WorkRate", "Stamina"];
    public override string[] SecondaryAttributes => ["LongShots", "Anticipation", "Positioning", "Acceleration", "Pace"];
    public override string[] TertiaryAttributes => ["Finishing", "Flair", "Strength"];
}
