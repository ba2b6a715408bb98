/*
 * Equals WideMidfielder except that Concentration is promoted to primary, making twelve, and
 * Balance fills its secondary slot. The tertiary tier stays Flair, Vision and Strength.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class TrackingWideMidfielder : Role
{
    public override string[] PrimaryAttributes =>
        ["Crossing", "Marking", "Passing", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Teamwork", "WorkRate", "Pace", "Stamina"];

    public override string[] SecondaryAttributes =>
        ["Dribbling", "FirstTouch", "Acceleration", "Balance"];

    public override string[] TertiaryAttributes =>
        ["Flair", "Vision", "Strength"];
}
