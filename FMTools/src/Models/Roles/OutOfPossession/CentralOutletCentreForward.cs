/*
 * Tiers attribute names for this role. Compared with CentreForward, its primaries swap
 * Anticipation for Passing and Technique, and Anticipation moves to the secondary tier.
 */
namespace FMTools.Models.Roles.OutOfPossession;

public class CentralOutletCentreForward : Role
{
    public override string[] PrimaryAttributes =>
        ["Finishing", "FirstTouch", "Heading", "Passing", "Technique", "Composure", "Decisions", "OffTheBall", "Teamwork", "JumpingReach", "Strength"];

    public override string[] SecondaryAttributes =>
        ["Anticipation", "Vision", "WorkRate", "Balance"];

    public override string[] TertiaryAttributes =>
        ["Dribbling", "Acceleration", "Pace"];
}
