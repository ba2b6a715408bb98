/*
 * Ten technical attributes as plain ints.
 */
namespace FMTools.Models.Attributes;

public class Technical {
    public int Crossing { get; set; }
    public int Dribbling { get; set; }
    public int Finishing { get; set; }
    /// <summary>
    /// In the goalkeeper domain the resolver reads Goalkeeping's FirstTouch and Passing instead,
    /// when that pack is present.
    /// </summary>
    public int FirstTouch { get; set; }
    public int Heading { get; set; }
    public int LongShots { get; set; }
    public int Marking { get; set; }
    public int Passing { get; set; }
    public int Tackling { get; set; }
    public int Technique { get; set; }
}
