namespace IxreVia.Contracts.Import;

/// <summary>
/// One player's game is a series of save files, spread over their roots. Groups them by
/// the ID recorded inside each one.
/// </summary>
public sealed record SaveCareer(uint CareerId, IReadOnlyList<CareerSave> Saves)
{
    /// <summary>
    /// Group never builds an empty career and adds saves newest first, so index 0 is the latest by
    /// game date, then by file time.
    /// </summary>
    public CareerSave Latest => Saves[0];

    public bool HasOlderSaves => Saves.Count > 1;

    public bool IsUnknown => CareerId is 0;

    public override string ToString()
    {
        var latest = Latest;

        // Blank club or manager names are dropped, so no stray separator is left dangling.
        var who = string.Join("  ·  ", new[] { latest.Club, latest.Manager }.Where(s => s.Length > 0));
        var history = HasOlderSaves ? $"  ·  {Saves.Count} saves" : "";

        return IsUnknown
            ? $"{latest.Name}  ·  header not readable"
            : (who.Length is 0 ? latest.Name : $"{who}  ·  {latest.Name}")
                + (latest.GameDate is { } d ? $"  ·  {d:d MMM yyyy}" : "")
                + history;
    }

    /// <summary>
    /// Groups the saves into careers, most recently played first. Saves whose header could
    /// not be read stay in a group of their own, rather than being lost from the list or
    /// wrongly joined to a career they may not belong to.
    /// </summary>
    public static IReadOnlyList<SaveCareer> Group(IEnumerable<CareerSave> saves)
    {
        // A save with no game date sorts as DateOnly.MinValue, so it lands after every dated save.
        var ordered = saves.OrderByDescending(save => save.GameDate ?? DateOnly.MinValue)
                           .ThenByDescending(save => save.Modified)
                           .ToList();

        var careers = new List<SaveCareer>();
        var byId = new Dictionary<uint, List<CareerSave>>();

        foreach (var save in ordered)
        {
            // 0 means the header gave no career ID. Grouping on it would merge unrelated
            // unreadable saves into one career.
            if (save.CareerId is 0)
            {
                careers.Add(new SaveCareer(0, [save]));
                continue;
            }

            if (!byId.TryGetValue(save.CareerId, out var group))
            {
                // The same list instance goes into the SaveCareer, so later adds to it show up in
                // that career.
                group = [];
                byId[save.CareerId] = group;
                careers.Add(new SaveCareer(save.CareerId, group));
            }

            group.Add(save);
        }

        // Careers are ordered by newest file time, while saves within a career are ordered by game
        // date first.
        return careers.OrderByDescending(career => career.Saves.Max(save => save.Modified)).ToList();
    }

    /// <summary>
    /// The career a save belongs to, matched by the ID recorded inside it, falling back to
    /// the save's own path for saves whose header was unreadable. Null if no career matches.
    /// </summary>
    public static SaveCareer? Find(IReadOnlyList<SaveCareer> careers, uint careerId, string? savePath)
    {
        // 0 is skipped here because it would match whichever unreadable save came first. Those
        // saves are found by path instead.
        if (careerId is not 0 && careers.FirstOrDefault(c => c.CareerId == careerId) is { } byId)
        {
            return byId;
        }

        return string.IsNullOrEmpty(savePath)
            ? null
            : careers.FirstOrDefault(c => c.Saves.Any(s => string.Equals(s.Path, savePath, StringComparison.OrdinalIgnoreCase)));
    }
}
