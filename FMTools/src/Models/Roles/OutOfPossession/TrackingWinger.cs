/*
 * Lists the TrackingWinger role's attribute names in tiers of 12, 4 and 3, with Marking and
 * Tackling among the primaries.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class TrackingWinger : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Marking", "Tackling", "Anticipation", "Decisions", "Teamwork", "WorkRate", "Acceleration", "Pace", "Stamina"];
    public override string[] SecondaryAttributes => ["Passing", "Positioning", "Composure", "Balance"];
    public override string[] TertiaryAttributes => ["Finishing", "Flair", "Strength"];
}
