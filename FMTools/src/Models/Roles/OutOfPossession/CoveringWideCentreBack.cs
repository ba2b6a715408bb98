/*
 * Tiers attribute names like CoveringCentreBack, but adds Stamina to primary and puts WorkRate in
 * place of JumpingReach in secondary. Crossing and Technique join Passing as tertiary.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CoveringWideCentreBack : Role
{
    public override string[] PrimaryAttributes =>
        ["Marking", "Tackling", "Anticipation", "Concentration", "Decisions", "Positioning", "Acceleration", "Pace", "Agility", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Heading", "Composure", "Teamwork", "WorkRate"];

    public override string[] TertiaryAttributes =>
        ["Passing", "Crossing", "Technique"];
}
