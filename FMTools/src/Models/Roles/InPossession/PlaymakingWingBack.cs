/*
 * Lists the PlaymakingWingBack role's attribute names in tiers of 11, 6 and 3, with Tackling and
 * Marking as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class PlaymakingWingBack : Role
{
    public override string[] PrimaryAttributes => ["Crossing", "Dribbling", "FirstTouch", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "WorkRate"];
    public override string[] SecondaryAttributes => ["Marking", "Tackling", "Anticipation", "Positioning", "Acceleration", "Stamina"];
    public override string[] TertiaryAttributes => ["Flair", "Pace", "Strength"];
}
