/*
 * Lists the ChannelMidfielder role's attribute names in tiers of 13, 4 and 3; Crossing and
 * Finishing appear only as secondary.
 */
namespace FMTools.Models.Roles.InPossession;

public class ChannelMidfielder : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "FirstTouch", "Passing", "Technique", "Anticipation", "Composure", "Decisions", "OffTheBall", "Teamwork", "Vision", "WorkRate", "Acceleration", "Stamina"];
    public override string[] SecondaryAttributes => ["Crossing", "Finishing", "Tackling", "Pace"];
    public override string[] TertiaryAttributes => ["LongShots", "Flair", "Strength"];
}
