/*
 * Lists the BallPlayingGoalkeeper role's attribute names in tiers of 10, 9 and 9. Unlike the plain
 * Goalkeeper role, FirstTouch and Kicking are primary, and the tertiary list mixes goalkeeping
 * attributes with outfield ones such as OffTheBall.
 */
namespace FMTools.Models.Roles.InPossession;

public class BallPlayingGoalkeeper : Role
{
    public override string[] PrimaryAttributes => ["AerialReach", "CommandOfArea", "Communication", "FirstTouch", "Handling", "Kicking", "Reflexes", "Concentration", "Positioning", "Agility"];
    public override string[] SecondaryAttributes => ["Eccentricity", "OneOnOnes", "Throwing", "Anticipation", "Composure", "Decisions", "Determination", "Flair", "Positioning"];
    public override string[] TertiaryAttributes => ["PunchingTendency", "RushingOutTendency", "Flair", "OffTheBall", "Teamwork", "WorkRate", "JumpingReach", "Pace", "Strength"];
}
