namespace FMTools.Models.Attributes;

/// <summary>
/// The goalkeeping pack. It carries its own FirstTouch and Passing, the goalkeeper's readings of
/// the two technical attributes.
/// </summary>
public class Goalkeeping {
    public int AerialReach { get; set; }
    public int CommandOfArea { get; set; }
    public int Communication { get; set; }
    public int Eccentricity { get; set; }
    public int FirstTouch { get; set; }
    public int Handling { get; set; }
    public int Kicking { get; set; }
    public int OneOnOnes { get; set; }
    public int Passing { get; set; }
    public int PunchingTendency { get; set; }
    public int Reflexes { get; set; }
    public int RushingOutTendency { get; set; }
    public int Throwing { get; set; }
}
