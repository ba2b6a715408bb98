/*
 * Lists the BallPlayingCentreBack role's attribute names in tiers of 13, 5 and 4, with Passing and
 * Vision alongside defensive attributes as primary.
 */
namespace FMTools.Models.Roles.InPossession;

public class BallPlayingCentreBack : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Heading", "Marking", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Concentration", "Decisions", "Positioning", "Vision", "Strength"];
    public override string[] SecondaryAttributes => ["Aggression", "Bravery", "Teamwork", "JumpingReach", "Pace"];
    public override string[] TertiaryAttributes => ["Dribbling", "Flair", "Acceleration", "Balance"];
}
