using FMTools.Models.Attributes;

namespace FMReader.Models;

/// <summary>
/// A player's attributes in their packs. Technical, Goalkeeping, SetPieces and Hidden are null
/// when the source did not carry them; Mental and Physical are always present.
/// </summary>
public class PlayerAttributes {
    public Technical? Technical { get; set; }
    public Goalkeeping? Goalkeeping { get; set; }
    public SetPieces? SetPieces { get; set; }
    public Mental Mental { get; set; } = new();
    public Physical Physical { get; set; } = new();
    public Hidden? Hidden { get; set; }
}
