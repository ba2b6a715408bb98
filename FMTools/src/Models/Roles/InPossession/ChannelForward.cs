/*
 * Lists the ChannelForward role's attribute names in tiers of 10, 4 and 3, returned as new arrays
 * per read.
 */
namespace FMTools.Models.Roles.InPossession;

public class ChannelForward : Role
{
    public override string[] PrimaryAttributes => ["Dribbling", "Finishing", "FirstTouch", "OffTheBall", "Anticipation", "Composure", "Decisions", "Acceleration", "Agility", "Pace"];
    public override string[] SecondaryAttributes => ["Passing", "Technique", "WorkRate", "Stamina"];
    public override string[] TertiaryAttributes => ["Vision", "Flair", "Strength"];
}
