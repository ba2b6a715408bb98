namespace FMScoring;

/// <summary>
/// A person as squad-fit scoring reads them. Personality holds the seven personality attributes in order.
/// </summary>
public sealed record SquadFitPerson(
    uint Uid,
    int Age,
    IReadOnlyList<int> Personality,
    int Determination,
    int Leadership,
    IReadOnlyList<int> Nations,
    double YearsAtClub,
    int? Tier = null,
    int Influence = 0,
    int Caps = 0,
    int? Language = null,
    int HomeLanguageLevel = 0,
    IReadOnlyDictionary<int, int> Spoken = null)
{
    /// <summary>
    /// Personality needs at least seven entries in this fixed order. A shorter list fails when an
    /// accessor past its end is read.
    /// </summary>
    public int Adaptability => Personality[0];

    public int Ambition => Personality[1];

    public int Loyalty => Personality[2];

    public int Pressure => Personality[3];

    public int Professionalism => Personality[4];

    public int Sportsmanship => Personality[5];

    public int Temperament => Personality[6];

    /// <summary>
    /// An empty Nations list gives 0 instead of throwing.
    /// </summary>
    public int PrimaryNation => Nations.Count > 0 ? Nations[0] : 0;
}
