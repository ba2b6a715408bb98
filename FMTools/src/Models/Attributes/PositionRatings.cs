namespace FMTools.Models.Attributes;

/// <summary>
/// The save's 1–20 familiarity rating for each of the fourteen pitch slots. All zeros means the
/// save carried no ratings.
/// </summary>
public class PositionRatings {
    public int Goalkeeper { get; set; }
    public int DefenderLeft { get; set; }
    public int DefenderCentre { get; set; }
    public int DefenderRight { get; set; }
    public int WingBackLeft { get; set; }
    public int WingBackRight { get; set; }
    public int DefensiveMidfielder { get; set; }
    public int MidfielderLeft { get; set; }
    public int MidfielderCentre { get; set; }
    public int MidfielderRight { get; set; }
    public int AttackingMidfielderLeft { get; set; }
    public int AttackingMidfielderCentre { get; set; }
    public int AttackingMidfielderRight { get; set; }
    public int Striker { get; set; }
}
