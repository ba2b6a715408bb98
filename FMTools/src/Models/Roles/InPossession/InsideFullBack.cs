/*
 * Lists the InsideFullBack role's attribute names in tiers of 11, 5 and 3, with Crossing only
 * tertiary.
 */
namespace FMTools.Models.Roles.InPossession;

public class InsideFullBack : Role
{
    public override string[] PrimaryAttributes => ["FirstTouch", "Marking", "Passing", "Tackling", "Technique", "Anticipation", "Composure", "Decisions", "Positioning", "Teamwork", "Vision"];
    public override string[] SecondaryAttributes => ["Dribbling", "OffTheBall", "WorkRate", "Balance", "Stamina"];
    public override string[] TertiaryAttributes => ["Crossing", "Flair", "Strength"];
}
