/*
 * The thirteen hidden attributes as plain ints, each zero until set. Leadership is not among them;
 * it sits in Mental, and FoundPlayer carries these same names again as flat properties.
 */
namespace FMTools.Models.Attributes;

public class Hidden {
    public int Adaptability { get; set; }
    public int Ambition { get; set; }
    public int Consistency { get; set; }
    public int Controversy { get; set; }
    public int Dirtiness { get; set; }
    public int ImportantMatches { get; set; }
    public int InjuryProneness { get; set; }
    public int Loyalty { get; set; }
    public int Pressure { get; set; }
    public int Professionalism { get; set; }
    public int Sportsmanship { get; set; }
    public int Temperament { get; set; }
    public int Versatility { get; set; }
}
