/*
 * Gives this role's attribute names, with Handling, Reflexes and CommandOfArea among eight
 * primaries. The tertiary tier holds ten names, more than either other tier, and each read builds
 * a new array.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class Goalkeeper : Role
{
    public override string[] PrimaryAttributes =>
        ["AerialReach", "CommandOfArea", "Communication", "Handling", "Reflexes", "Concentration", "Positioning", "Agility"];

    public override string[] SecondaryAttributes =>
        ["OneOnOnes", "RushingOutTendency", "Anticipation", "Decisions"];

    public override string[] TertiaryAttributes =>
        ["Eccentricity", "PunchingTendency", "Composure", "Flair", "OffTheBall", "Teamwork", "WorkRate", "JumpingReach", "Pace", "Strength"];
}
