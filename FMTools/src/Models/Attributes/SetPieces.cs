/*
 * Four set-piece attributes as plain ints, each zero until set.
 */
namespace FMTools.Models.Attributes;

public class SetPieces {
    public int Corners { get; set; }
    public int FreeKickTaking { get; set; }
    public int LongThrows { get; set; }
    public int PenaltyTaking { get; set; }
}
