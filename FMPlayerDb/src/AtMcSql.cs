using System.Globalization;
using IxreVia.Contracts;

namespace FMPlayerDb;

/// <summary>
/// A season figure as SQL, given how the game recorded it (<see cref="AtMcRecording"/>) and the
/// share of the player's minutes it recorded in full.
/// </summary>
public static class AtMcSql
{
    /// <summary>
    /// The figure, or NULL where too little was recorded for it to mean anything: a figure the
    /// game drops outside full recording needs <see cref="AtMcCoverage.DroppedFloor"/> of the
    /// minutes recorded, one it keeps in part <see cref="AtMcCoverage.PartlyKeptFloor"/>.
    /// </summary>
    public static string Gate(AtMcRecording atMc, string recorded, string value) => atMc switch
    {
        AtMcRecording.Dropped => $"(CASE WHEN {recorded} >= {Sql(AtMcCoverage.DroppedFloor)} THEN {value} END)",
        AtMcRecording.PartlyKept => $"(CASE WHEN {recorded} >= {Sql(AtMcCoverage.PartlyKeptFloor)} THEN {value} END)",
        _ => value,
    };

    /// <summary>
    /// The minutes a figure is put per 90 over: all of them, or for a figure the game drops
    /// outside full recording only the recorded share of them.
    /// </summary>
    public static string Minutes(AtMcRecording atMc, string minutes, string recorded) =>
        atMc == AtMcRecording.Dropped ? $"({minutes} * {recorded})" : minutes;

    private static string Sql(double value) => value.ToString("0.0###", CultureInfo.InvariantCulture);
}
