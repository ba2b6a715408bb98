/*
 * Names thirteen primary attributes, the most of any role here, mixing Finishing and OffTheBall
 * with Marking, Tackling and Stamina. Four secondary and three tertiary names follow.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class TrackingCentreForward : Role
{
    public override string[] PrimaryAttributes =>
        ["Finishing", "FirstTouch", "Marking", "Tackling", "Anticipation", "Bravery", "Decisions", "OffTheBall", "Teamwork", "WorkRate", "Pace", "Stamina", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Composure", "Concentration", "Acceleration", "Balance"];

    public override string[] TertiaryAttributes =>
        ["Passing", "Technique", "Vision"];
}
