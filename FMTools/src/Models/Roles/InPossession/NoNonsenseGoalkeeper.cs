/*
 * Lists the NoNonsenseGoalkeeper role's attribute names in tiers of 8, 4 and 11. Its tiers repeat
 * the plain Goalkeeper role's except that Kicking appears in none of them.
 */
namespace FMTools.Models.Roles.InPossession;

public class NoNonsenseGoalkeeper : Role
{
    public override string[] PrimaryAttributes => ["AerialReach", "CommandOfArea", "Communication", "Handling", "Reflexes", "Concentration", "Positioning", "Agility"];
    public override string[] SecondaryAttributes => ["OneOnOnes", "Throwing", "Anticipation", "Decisions"];
    public override string[] TertiaryAttributes => ["Eccentricity", "PunchingTendency", "RushingOutTendency", "Composure", "Flair", "OffTheBall", "Teamwork", "WorkRate", "JumpingReach", "Pace", "Strength"];
}
