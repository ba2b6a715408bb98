/*
 * Lists the in-possession Goalkeeper role's attribute names in tiers of 8, 5 and 11. The tertiary
 * tier is larger than the others and holds goalkeeping tendencies together with outfield
 * attributes.
 */
namespace FMTools.Models.Roles.InPossession;

public class Goalkeeper : Role
{
    public override string[] PrimaryAttributes => ["AerialReach", "CommandOfArea", "Communication", "Handling", "Reflexes", "Concentration", "Positioning", "Agility"];
    public override string[] SecondaryAttributes => ["Kicking", "OneOnOnes", "Throwing", "Anticipation", "Decisions"];
    public override string[] TertiaryAttributes => ["Eccentricity", "PunchingTendency", "RushingOutTendency", "Composure", "Flair", "OffTheBall", "Teamwork", "WorkRate", "JumpingReach", "Pace", "Strength"];
}
