namespace IxreVia.Contracts.Import;

/// <summary>
/// What a save file records about itself.
/// </summary>
/// <param name="GameDate">The in-game date the save was made on.</param>
/// <param name="Build">The game build that wrote it, such as "Football Manager 26.4.0".</param>
/// <param name="Manager">The human manager's name.</param>
/// <param name="Club">The club that manager manages.</param>
/// <param name="ClubId">The game's own ID for that club, 0 if it was not recorded.</param>
/// <param name="Divisions">The divisions in the save, in the format's own names.</param>
/// <param name="DataVersion">Which version of the data format the save uses.</param>
/// <param name="DaySlot">Where in the day the save was taken. 0 is the start of the day.</param>
public sealed record SaveHeader(
    DateOnly GameDate,
    string Build,
    string Manager,
    string Club,
    uint ClubId,
    IReadOnlyList<string> Divisions,
    ushort DataVersion,
    int DaySlot)
{
    /// <summary>
    /// The ID the game gives the whole career, shared by every save from it. 0 when none
    /// was recorded.
    /// </summary>
    public uint CareerId { get; init; }

    /// <summary>
    /// Every club in the save the game counts as human-managed, which is not always one.
    /// Which one is playing the career is not stored in the file; see
    /// <see cref="SaveMetaKeys.HumanManagerIndex"/>.
    /// </summary>
    public IReadOnlyList<SaveHumanManager> Humans { get; init; } = [];
}

/// <summary>
/// One club the game counts as human-managed, read straight from the save. Holds no squad
/// contents, only who manages what.
/// </summary>
public sealed record SaveHumanManager(string Manager, string Club, uint ClubId);

/// <summary>
/// How much history a save holds: statistics rows, attribute snapshots and the seasons
/// they cover.
/// </summary>
public sealed record SeasonHistoryCounts(int StatRows, int AttributeRows, IReadOnlyList<string> Seasons)
{
    /// <summary>Nothing captured.</summary>
    public static readonly SeasonHistoryCounts None = new(0, 0, []);

    /// <summary>
    /// Counts only statistics rows and attribute snapshots. Seasons and HoldersChanged do not add
    /// to it.
    /// </summary>
    public int TotalRows => StatRows + AttributeRows;

    /// <summary>
    /// Whether the import itself rewrote what this save holds about who manages whom. Such
    /// a change is not visible in the row counts. Defaults to false.
    /// </summary>
    public bool HoldersChanged { get; init; }

    /// <summary>
    /// A save can be empty here and still have HoldersChanged set, so callers wanting to know
    /// whether anything changed must check both.
    /// </summary>
    public bool IsEmpty => TotalRows is 0;

    /// <summary>
    /// N0 formats in the current culture, so 12345 prints as "12,345" under en-US. The season list
    /// is only appended when at least one season is known.
    /// </summary>
    public string Describe() => IsEmpty
        ? "no captured seasons"
        : $"{StatRows:N0} statistics rows and {AttributeRows:N0} attribute snapshots"
          + (Seasons.Count is 0 ? "" : " across " + string.Join(", ", Seasons));
}
