using System.Globalization;

namespace IxreVia.Contracts.Import;

/// <summary>Why an incremental update did — or did not — run, in a sentence the run report states.</summary>
public sealed record IncrementalDecision(bool Eligible, string Reason)
{
    public static IncrementalDecision Yes { get; } = new(true, "eligible");
    public static IncrementalDecision No(string reason) => new(false, reason);
}

/// <summary>
/// Whether an existing in-save-only construction file is safe to update <b>in place</b> rather
/// than rebuild. Anything that cannot be read or does not match refuses the update.
/// </summary>
/// <remarks><para>Every universe key must match the file — <c>SchemaVersion</c> = 2,
/// <c>GameDatabaseVersion</c> (compared with <c>OrdinalIgnoreCase</c>), <c>SaveCareerId</c> and a
/// <c>PlayerScope</c> that starts with "in-save only". On top of that, the save's in-game date
/// must not move <i>backwards</i>: an export of a save older than the one already imported is
/// refused, and with <paramref name="requireNewerDate"/> an equal date is too.</para>
/// <para>Only the in-save-only build qualifies.</para></remarks>
public static class IncrementalPreconditions
{
    /// <param name="requireNewerDate">
    /// Refuse an unchanged save date as well as an older one.
    /// </param>
    public static IncrementalDecision Evaluate(
        uint careerId, DateOnly? saveGameDate, IReadOnlyDictionary<string, string>? slotMeta,
        string version, bool inSaveOnly, bool requireNewerDate)
    {
        // Checks on the save's own inputs run before the file's meta is read, so the first failing
        // check sets the reason.
        if (slotMeta is null)
            return IncrementalDecision.No("the existing file's meta table could not be read");
        // Zero means the id was not read, and it is refused here, so a stored id of 0 can never
        // match.
        if (careerId == 0)
            return IncrementalDecision.No("the save's career id could not be read");
        if (!saveGameDate.HasValue)
            return IncrementalDecision.No("the save's in-game date could not be read");
        if (!inSaveOnly)
            return IncrementalDecision.No("only the in-save-only build updates incrementally");

        // This is an exact ordinal match on the text "2", so "02" or " 2" is refused.
        if (!slotMeta.TryGetValue("SchemaVersion", out var schema) || schema != "2")
            return IncrementalDecision.No("the existing file was built by an older version of the app");

        // A missing key leaves slotVersion null, which the message shows as "unknown".
        if (!slotMeta.TryGetValue("GameDatabaseVersion", out var slotVersion)
            || !string.Equals(slotVersion, version, StringComparison.OrdinalIgnoreCase))
            return IncrementalDecision.No(
                $"the existing file was imported from database {slotVersion ?? "unknown"}, " +
                $"not {version}");

        // A missing or non-numeric stored id is reported as a different career.
        if (!slotMeta.TryGetValue("SaveCareerId", out var slotCareer) || !uint.TryParse(slotCareer, out var cid)
            || cid != careerId)
            return IncrementalDecision.No("the existing file holds a different career");

        // The comparison is ordinal, so the prefix is case-sensitive and "In-save only" is
        // refused.
        if (!slotMeta.TryGetValue("PlayerScope", out var scope) || !scope.StartsWith("in-save only", StringComparison.Ordinal))
            return IncrementalDecision.No("the existing file is not an in-save-only build");

        // The save's in-game date must not move BACKWARDS: an export of an older save is refused.
        // With requireNewerDate an equal date is refused too.
        if (!slotMeta.TryGetValue("SaveGameDate", out var slotDate)
            || !DateOnly.TryParseExact(slotDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var existingDate))
            return IncrementalDecision.No("the existing file does not record its save's date");
        // If the file records 2025-03-01, a save dated 28 Feb 2025 is refused, and 1 Mar 2025
        // passes unless requireNewerDate is set.
        if (saveGameDate.Value < existingDate)
            return IncrementalDecision.No(
                $"the save ({saveGameDate.Value:d MMM yyyy}) is older than the one already " +
                $"imported ({existingDate:d MMM yyyy})");
        if (requireNewerDate && saveGameDate.Value == existingDate)
            return IncrementalDecision.No(
                $"the save's date ({saveGameDate.Value:d MMM yyyy}) is the one already imported");

        return IncrementalDecision.Yes;
    }
}
