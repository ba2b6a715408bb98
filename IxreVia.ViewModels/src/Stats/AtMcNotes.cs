using System.Globalization;
using IxreVia.Contracts;

namespace IxreVia.ViewModels.Stats;

/// <summary>
/// Notes for stat lines that include AI matches played at MC. FM26 records only some figures for those matches. The texts here
/// appear in the badge, in the cell tooltips and in the column headers.
/// </summary>
public static class AtMcNotes
{
    /// <summary>
    /// Shares from 0.999 up count as fully tracked, so those rows get no badge text and no cell
    /// notes.
    /// </summary>
    public static bool IsCorrected(SeasonStatRow row) => row.RecordedShare < 0.999;

    /// <summary>
    /// The badge text, such as "MC · 83 % tracked", and the tooltip that explains it. The tooltip says which figures FM26 recorded,
    /// and adds a note when the league was simulated only in part. <paramref name="seasonsNote"/> is appended as it is.
    /// </summary>
    public static (string Text, string Tooltip) Badge(SeasonStatRow row, string seasonsNote) => (
        $"MC · {Percent(row.RecordedShare)} tracked",
        "FM26 records no passes, tackles, interceptions, headers, pressures or distance for the AI matches a player plays at MC. It "
        + $"recorded them for {Percent(row.RecordedShare)} of this line's football: those figures are per 90 of the minutes it recorded "
        + "(blank under 25 %), and key passes, crosses and fouls, which it records only in part there, are blank unless 80 % was tracked. "
        + "Goals, assists, shots, xG, xA and possession are complete."
        + PartialNote(row)
        + seasonsNote);

    /// <summary>The sentence added when the line's league was simulated only in part, or "" when it was not.</summary>
    private static string PartialNote(SeasonStatRow row) => row.IsPartialDetail
        ? $" Its league was also simulated only in part - {row.DetailKmPerNinety.GetValueOrDefault().ToString("0.0", CultureInfo.InvariantCulture)} km per 90 over the tracked "
        + "minutes - so the dimmed figures are deflated as well."
        : string.Empty;

    /// <summary>
    /// The note for one grid cell, or null when there is nothing to say. That is the case when the field is recorded in full at MC
    /// or the row is fully tracked.
    /// </summary>
    public static string? CellNote(SeasonStatField field, SeasonStatRow row, double? value, bool perNinety)
    {
        // A field recorded in full gets no note, even on a row that is only partly tracked.
        if (field.AtMc == AtMcRecording.Kept || !IsCorrected(row))
        {
            return null;
        }

        // Rounded to the whole per cent: a share of 0.834 reads "83 %".
        string tracked = Percent(row.RecordedShare);

        // A null value is a blank cell. Fields not recorded at MC and fields recorded only in part
        // at MC get different explanations for the blank.
        if (value is null)
        {
            return field.AtMc == AtMcRecording.Dropped
                ? $"Not shown: FM26 tracked this for only {tracked} of the line - none of its AI matches at MC."
                : $"Not shown: FM26 records this only in part at MC, and this line is {tracked} tracked.";
        }

        // The per-90 wording applies only when per-90 mode is on and the field is actually shown
        // per 90, either stored per 90 or derived per 90. Otherwise the figure is over the tracked
        // share of the line.
        bool normalised = perNinety && (field.SupportsPer90 || field.Derived?.Per90 == true);

        return normalised
            ? $"Per 90 of the {tracked} of minutes FM26 tracked - it does not track AI matches at MC."
            : $"Over the {tracked} of the line FM26 tracked - it does not track AI matches at MC.";
    }

    /// <summary>
    /// A note for the column header, or null for a field that is recorded in full at MC.
    /// </summary>
    public static string? ColumnNote(SeasonStatField field) => field.AtMc switch
    {
        AtMcRecording.Dropped      => "not recorded for FM26's AI matches at MC; on a line with such matches it is over the minutes that were",
        AtMcRecording.PartlyKept   => "only partly recorded for FM26's AI matches at MC, so blank on a line where they could move it",
        _                          => null,
    };

    /// <summary>"83 %", rounded to the whole per cent.</summary>
    private static string Percent(double share) => (share * 100).ToString("0", CultureInfo.InvariantCulture) + " %";
}
