/*
 * Raises OneOnOnes, RushingOutTendency, Anticipation and Decisions into the ten primaries, where
 * Goalkeeper keeps them secondary. Concentration and Positioning drop to secondary beside
 * Eccentricity and Acceleration.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class SweeperGoalkeeper : Role
{
    public override string[] PrimaryAttributes =>
        ["AerialReach", "CommandOfArea", "Communication", "Handling", "OneOnOnes", "Reflexes", "RushingOutTendency",
            "Anticipation", "Decisions", "Agility"];

    public override string[] SecondaryAttributes =>
        ["Eccentricity", "Concentration", "Positioning", "Acceleration"];

    public override string[] TertiaryAttributes =>
        ["PunchingTendency", "Composure", "Flair", "OffTheBall", "Teamwork", "WorkRate", "JumpingReach", "Pace", "Strength"];
}
