/*
 * Shares Goalkeeper's eight primary names exactly. RushingOutTendency moves from secondary to
 * tertiary, making the tertiary tier eleven names long, and each getter returns a new array.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class LineHoldingGoalkeeper : Role
{
    public override string[] PrimaryAttributes =>
        ["AerialReach", "CommandOfArea", "Communication", "Handling", "Reflexes", "Concentration", "Positioning", "Agility"];

    public override string[] SecondaryAttributes =>
        ["OneOnOnes", "Anticipation", "Decisions", "Positioning"];

    public override string[] TertiaryAttributes =>
        ["Eccentricity", "PunchingTendency", "RushingOutTendency", "Composure", "Flair", "OffTheBall", "Teamwork",
            "WorkRate", "JumpingReach", "Pace", "Strength"];
}
