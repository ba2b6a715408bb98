using IxreVia.Contracts;

namespace IxreVia.ViewModels.Players;

/// <summary>
/// The Regen Watch recording and its named filters in one replaceable
/// document.
/// </summary>
public sealed class RegenWatchDocument
{
    public const string FirstSearchName = "All regens";
    public const string MigratedSearchName = "My search";

    public string? ActiveSearchId { get; set; }

    /// <summary>
    /// Recordings that predate named filters, and the filter the panel had when
    /// the document was last saved. Kept on disk for existing stores; it is no
    /// longer the recording's condition. <see cref="Migrate"/> lifts it into
    /// <see cref="Searches"/> once.
    /// </summary>
    public PlayerSearchSnapshot? Filter { get; set; }

    public List<RegenMark> Marks { get; set; } = new();
    public List<RegenSearch> Searches { get; set; } = new();

    /// <summary>
    /// Ids of marks written before <see cref="RegenMark.Holders"/> existed.
    /// Everything at or below this has NO membership record; above it,
    /// absence is an answer. See <see cref="IsUnseen"/>.
    /// </summary>
    public long Watermark => Marks.Where(m => m.Holders is null).Select(m => m.HolderId)
        .DefaultIfEmpty(0).Max();

    /// <summary>Every holder anywhere in the recording.</summary>
    public HashSet<long> SeenHolders()
    {
        HashSet<long> ids = [];
        // Marks with null Holders add nothing; the Watermark covers their holders instead.
        foreach (RegenMark mark in Marks)
            if (mark.Holders is { } holders)
                ids.UnionWith(holders);

        return ids;
    }

    /// <remarks>
    /// After the first membership write, being absent from every mark
    /// means generated since, whatever their birth year says.
    /// </remarks>
    public bool IsUnseen(long holderId, IReadOnlySet<long> seen) =>
        holderId > Watermark && !seen.Contains(holderId);

    /// <summary>
    /// The watched search; a dangling id falls back to the first search,
    /// and null means there are none.
    /// </summary>
    public RegenSearch? Active =>
        Searches.FirstOrDefault(s => s.Id == ActiveSearchId) ?? Searches.FirstOrDefault();

    /// <summary>The day the recording last ended on, for continuing it.</summary>
    public RegenMark? LastMark => Marks.Count > 0 ? Marks[^1] : null;

    /// <summary>
    /// Lifts an older stored filter into a named search and points a dangling
    /// active id at the first search. True when the document changed shape.
    /// </summary>
    public bool Migrate()
    {
        var changed = false;
        if (Filter is { } shared)
        {
            // An older filter becomes a search only when none exist yet; otherwise it is dropped.
            if (Searches.Count == 0)
                Searches.Add(new RegenSearch { Name = MigratedSearchName, Filter = shared });
            // Clearing it makes the lift run once and counts as a change even when no search was
            // added.
            Filter = null;
            changed = true;
        }

        // This also catches a null ActiveSearchId; with no searches the id is left alone and
        // Active is null.
        if (Searches.Count > 0 && Searches.All(s => s.Id != ActiveSearchId))
        {
            ActiveSearchId = Searches[0].Id;
            changed = true;
        }
        return changed;
    }

    public RegenSearch Add(string name, PlayerSearchSnapshot filter)
    {
        // The new search becomes the active one.
        RegenSearch search = new() { Name = UniqueName(name), Filter = filter };
        Searches.Add(search);
        ActiveSearchId = search.Id;
        return search;
    }

    public bool Remove(string id)
    {
        int i = Searches.FindIndex(s => s.Id == id);
        // The last search is never removed, so Active stays non-null once searches exist.
        if (i < 0 || Searches.Count == 1) return false;
        Searches.RemoveAt(i);
        if (ActiveSearchId == id)
            ActiveSearchId = Searches[Math.Min(i, Searches.Count - 1)].Id;
        return true;
    }

    public string UniqueName(string name, string? exceptId = null)
    {
        // A blank name falls back to "Search"; other names are trimmed.
        string stem = string.IsNullOrWhiteSpace(name) ? "Search" : name.Trim();
        // Passing exceptId lets a rename keep its own name, and clashes ignore case.
        var taken = Searches.Where(s => s.Id != exceptId)
            .Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(stem)) return stem;
        // This always ends because the taken set is finite. For example, with "Wingers" and
        // "wingers 2" taken, the result is "Wingers 3".
        for (int i = 2; ; i++)
        {
            string candidate = $"{stem} {i}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }
}

/// <summary>
/// One recorded day of a Regen Watch recording.
/// </summary>
public sealed record RegenMark(long HolderId, string GameDate, DateTime MarkedAtUtc, int Count)
{
    /// <summary>
    /// Null marks a record written before membership was stored; these set the Watermark.
    /// </summary>
    public List<long>? Holders { get; init; }
    public string? SearchName { get; init; }
}

/// <summary>
/// One named filter of a Regen Watch recording document.
/// </summary>
public sealed class RegenSearch
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public PlayerSearchSnapshot Filter { get; set; } = new();
}

/// <summary>
/// One cell of the inline filter grid: a range on a numeric
/// <see cref="PlayerColumn"/>.
/// </summary>
public sealed class ScoreFilterRow(PlayerColumn column)
{
    public PlayerColumn Column { get; set; } = column;

    /// <summary>Null leaves that end of the range open; both null drops the filter.</summary>
    public int? Min { get; set; }
    public int? Max { get; set; }

    /// <summary>
    /// False means both ends are open and the filter is dropped.
    /// </summary>
    public bool IsSet => Min is not null || Max is not null;
}

/// <summary>
/// One search slot. Slot 1 is the primary position; further slots are optional.
/// </summary>
public sealed class SearchScope
{
    public int Slot { get; }
    public bool IsPrimary => Slot == 1;

    /// <summary>The scored position this slot searches.</summary>
    public ScoredPosition Position =>
        ScoredPositions.All.First(p => p.Key == PositionKey);

    public string PositionKey { get; private set; } = string.Empty;

    /// <summary>
    /// Every role the slot's position has a calibration for.
    /// </summary>
    public IReadOnlyList<PlayerColumns.RoleChoice> RoleChoices { get; private set; } =
        Array.Empty<PlayerColumns.RoleChoice>();

    internal SearchScope(int slot, string positionKey)
    {
        Slot = slot;
        // Going through SetPosition fills RoleChoices and starts with no role and a zero floor.
        SetPosition(positionKey);
    }

    /// <summary>The chosen role; null is "any".</summary>
    public PlayerColumns.RoleChoice? Role { get; internal set; }
    public string? RoleId => Role?.Id;

    /// <summary>
    /// Zero means no floor; only values above zero produce a role-fit chip.
    /// </summary>
    public int MinRoleFit { get; set; }

    /// <summary>The preset row that mirrors this slot's minimum.</summary>
    public string RoleFitFilterKey => PlayerColumns.SlotKey("roleFit", Slot);

    /// <remarks>
    /// A position change always clears the role choice and its floor: a role
    /// names one position's calibration, so carrying it over would search a
    /// position the player never chose.
    /// </remarks>
    internal void SetPosition(string positionKey)
    {
        PositionKey = positionKey;
        RoleChoices = PlayerColumns.RolesFor(positionKey);
        Role = null;
        MinRoleFit = 0;
    }
}
