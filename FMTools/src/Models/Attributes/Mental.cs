/*
 * The fourteen mental attributes as plain ints. PlayerAttributes creates this pack up front, so
 * zeros can mean unread.
 */
namespace FMTools.Models.Attributes;

public class Mental {
    public int Aggression { get; set; }
    public int Anticipation { get; set; }
    public int Bravery { get; set; }
    public int Composure { get; set; }
    public int Concentration { get; set; }
    public int Decisions { get; set; }
    public int Determination { get; set; }
    public int Flair { get; set; }
    /// <summary>
    /// Leadership lives here, not in Hidden, though FoundPlayer lists it beside the hidden values.
    /// </summary>
    public int Leadership { get; set; }
    public int OffTheBall { get; set; }
    public int Positioning { get; set; }
    public int Teamwork { get; set; }
    public int Vision { get; set; }
    public int WorkRate { get; set; }
}
