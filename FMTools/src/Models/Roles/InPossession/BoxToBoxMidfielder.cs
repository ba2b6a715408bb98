/*
 * Lists the BoxToBoxMidfielder role's attribute names in tiers of 12, 5 and 3; the tertiary list
 * matches BoxToBoxPlaymaker's.
 */
namespace FMTools.Models.Roles.InPossession;

public class BoxToBoxMidfielder : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Tackling", "Technique", "Anticipation", "Decisions", "OffTheBall", "Teamwork", "WorkRate", "Acceleration", "Stamina"];
    public override string[] SecondaryAttributes => ["LongShots", "Composure", "Positioning", "Vision", "Pace"];
    public override string[] TertiaryAttributes => ["Finishing", "Flair", "Strength"];
}
