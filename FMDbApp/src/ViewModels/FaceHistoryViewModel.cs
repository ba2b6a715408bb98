using FMTools.Player;

namespace FMDbApp.ViewModels;

/// <summary>
/// One picture remembered for a player. The newest is the face he has
/// today; the rest are older ones.
/// </summary>
public sealed record FaceHistoryEntry(
    byte[] Png,
    bool IsCurrent,
    string When,
    string AgeText,
    string Origin)
{
    /// <summary>"Now" for the face he has, the age for the rest.</summary>
    public string Label => IsCurrent ? "Now" : AgeText;
}

/// <summary>
/// The faces FM Tools has generated for one player, newest first.
/// Records whose picture cannot be read are left out.
/// </summary>
public sealed class FaceHistoryViewModel
{
    public FaceHistoryViewModel(
        string playerName,
        IReadOnlyList<GeneratedFaceRecord> records,
        GeneratedFaceHistory history)
    {
        PlayerName = playerName;

        // The index is taken before unreadable records are dropped. Only a readable first record
        // is marked current, and if it fails no entry says "Now". Newest first depends on the
        // order the records arrive in.
        Entries = records
            .Select((record, index) => new { record, index, png = history.TryReadImage(record) })
            .Where(row => row.png is { Length: > 0 })
            .Select(row => new FaceHistoryEntry(
                row.png!,
                IsCurrent: row.index == 0,
                When: row.record.GeneratedAt.ToString("d MMM yyyy, HH:mm",
                    System.Globalization.CultureInfo.CurrentCulture),
                AgeText: row.record.Age is { } age ? $"Aged {age}" : "Age not recorded",
                Origin: row.record.Origin))
            .ToList();
    }

    public string PlayerName { get; }

    public IReadOnlyList<FaceHistoryEntry> Entries { get; }

    /// <summary>
    /// An empty name falls back to the generic title.
    /// </summary>
    public string Title => PlayerName.Length > 0
        ? $"{PlayerName} · faces"
        : "Generated faces";

    public bool HasEntries => Entries.Count > 0;

    public string Note =>
        "Ageing a face keeps the one it was made from, so his older pictures stay here. " +
        "Generating a new face replaces the one he has now rather than adding to this list - " +
        "it is another attempt at the same player, not a photograph from his past.";
}
