using FMDatabase.Save;

namespace FMPlayerDb.Pages;

/// <summary>
/// Everything the holiday page needs from a read, in one value: the club, the game date and the
/// time of the read, the world, the squads, the nation names and the match sheets if there are any.
/// </summary>
public sealed record HolidayView(
    string Club,
    DateOnly? GameDate,
    DateTime ReadAt,
    HolidayWorld World,
    IReadOnlyList<HolidaySquad> Squads,
    IReadOnlyDictionary<uint, string> Nations,
    IReadOnlyList<HolidayMatchSheet>? Sheets = null)
{
    /// <summary>
    /// The match sheet for <paramref name="fixture"/> when it is one of the club's own played
    /// fixtures and the save has a sheet for it; otherwise null.
    /// </summary>
    public HolidayMatchSheet? SheetFor(HolidayFixture fixture) =>
        fixture.IsMine && fixture.IsPlayed ? Sheets?.FirstOrDefault(s => s.Matches(fixture)) : null;

    /// <summary>
    /// The same view with every player who is listed in a loans squad removed from the other squads.
    ///
    /// <para>When no loans squad lists anyone, or no other squad lists any of those players, the
    /// view is returned exactly as it came.</para>
    /// </summary>
    public HolidayView AtClubOnly()
    {
        // Players are matched by UniqueId alone, and the set collapses a player listed in several
        // loans squads.
        var away = Squads.Where(s => s.IsLoans).SelectMany(s => s.Players).Select(p => p.UniqueId).ToHashSet();
        if (away.Count == 0 || Squads.Where(s => !s.IsLoans).All(s => s.Players.All(p => !away.Contains(p.UniqueId))))
            return this;

        // Loans squads pass through untouched and other squads keep their player order; only the
        // Squads list is replaced.
        return this with
        {
            Squads = Squads
                .Select(s => !s.IsLoans ? s with { Players = s.Players.Where(p => !away.Contains(p.UniqueId)).ToArray() } : s)
                .ToArray(),
        };
    }
}

/// <summary>
/// Maps a <see cref="HolidayView"/> onto the holiday wire contract.
/// </summary>
public static class HolidayWorldDtoMapper
{
    /// <summary>
    /// Project a <see cref="HolidayView"/> read for the wire.
    ///
    /// <para>The view is first narrowed with <see cref="HolidayView.AtClubOnly"/>. Without
    /// <paramref name="readAt"/> the view's read time is taken as UTC, and without a game date the
    /// date of the read is used.</para>
    /// </summary>
    public static IxreVia.Contracts.Holiday.HolidayWorldDto ToDto(HolidayView view, DateTimeOffset? readAt = null)
    {
        // Checked first because narrowing the view dereferences it.
        ArgumentNullException.ThrowIfNull(view);
        // Narrowing happens before any mapping, so a loaned-out player reaches the wire only in
        // the loans squads.
        view = view.AtClubOnly();
        // SpecifyKind relabels the read time without converting it, so a local 18:30 goes out as
        // 18:30 +00:00, not shifted by the machine's offset.
        var read = readAt ?? new DateTimeOffset(DateTime.SpecifyKind(view.ReadAt, DateTimeKind.Utc));
        // The fallback game date comes from the view's ReadAt even when readAt is passed, so the
        // two dates can differ.
        return new IxreVia.Contracts.Holiday.HolidayWorldDto(
            Club: view.Club,
            GameDate: view.GameDate ?? DateOnly.FromDateTime(view.ReadAt),
            ReadAtUtc: read,
            Squads: view.Squads.Select(Squad).ToList(),
            Competitions: view.World.Competitions.Select(c => Competition(c, view.Nations)).ToList(),
            Fixtures: view.World.Fixtures.Select(Fixture).ToList(),
            Sheets: view.Sheets?.Select(Sheet).ToList());
    }

    private static IxreVia.Contracts.Holiday.HolidaySquadDto Squad(HolidaySquad squad) => new(
        Name: squad.Name,
        Players: squad.Players.Select(p => new IxreVia.Contracts.Holiday.HolidaySquadPlayerDto(
            p.UniqueId, p.Name, p.Position, p.Starts, p.Substitutes, p.Goals, p.Assists, p.RatingX100, p.LoanClub, p.PositionInFull)).ToList(),
        IsLoans: squad.IsLoans);

    private static IxreVia.Contracts.Holiday.HolidayCompetitionDto Competition(HolidayCompetition competition, IReadOnlyDictionary<uint, string> nations)
    {
        // With several tables, Table gets the first and Tables gets all of them, the first
        // included; with one table Tables is null. Three group tables give Table = group one and
        // Tables = all three.
        var tables = competition.Tables.Select(Table).ToList();
        // The nation is looked up by competition id and stays null when the map has no entry; the
        // uint id always fits in a long.
        return new IxreVia.Contracts.Holiday.HolidayCompetitionDto(
            Id: competition.Id,
            Name: competition.Name,
            Nation: nations.TryGetValue(competition.Id, out var nation) ? nation : null,
            IsLeague: competition.IsLeague,
            IsMine: competition.IsMine,
            // Empty, not null, when there is no table.
            Table: tables.Count > 0 ? tables[0] : Array.Empty<IxreVia.Contracts.Holiday.HolidayTableRowDto>(),
            PastWeeks: competition.PastWeeks.Select(Week).ToList(),
            PositionHistory: competition.PositionHistory.Select(p => new IxreVia.Contracts.Holiday.HolidayPositionDto(p.Date, p.Position)).ToList(),
            Rounds: competition.Rounds.Select(Round).ToList(),
            Tier: competition.Tier,
            Tables: tables.Count > 1 ? tables : null);
    }

    private static IxreVia.Contracts.Holiday.HolidayWeekTableDto Week(HolidayWeekTable week)
    {
        // Same split as for competitions: Table holds the first table and Tables holds every table
        // only when there are two or more.
        var tables = week.Tables.Select(Table).ToList();
        return new IxreVia.Contracts.Holiday.HolidayWeekTableDto(
            Number: week.Number,
            First: week.First,
            Last: week.Last,
            Table: tables.Count > 0 ? tables[0] : Array.Empty<IxreVia.Contracts.Holiday.HolidayTableRowDto>(),
            Tables: tables.Count > 1 ? tables : null);
    }

    private static IReadOnlyList<IxreVia.Contracts.Holiday.HolidayTableRowDto> Table(IReadOnlyList<HolidayTableRow> rows) =>
        rows.Select(r => new IxreVia.Contracts.Holiday.HolidayTableRowDto(
            r.Position, r.Club, r.Played, r.Won, r.Drawn, r.Lost, r.GoalsFor, r.GoalsAgainst, r.Points, r.IsMine)).ToList();

    private static IxreVia.Contracts.Holiday.HolidayRoundDto Round(HolidayRound round) => new(
        Name: round.Name,
        Date: round.Date,
        Ties: round.Ties.Select(Fixture).ToList());

    /// <summary>One fixture on the wire.</summary>
    internal static IxreVia.Contracts.Holiday.HolidayFixtureDto Fixture(HolidayFixture f) => new(
        Date: f.Date,
        CompetitionId: f.CompetitionId,
        Competition: f.Competition,
        Home: f.Home,
        Away: f.Away,
        Score: f.IsPlayed ? f.Score : null,
        Note: f.IsPlayed ? (f.Note is { Length: > 0 } n ? n : null) : (f.Score is { Length: > 0 } s and not "v" ? s : null),
        IsPlayed: f.IsPlayed,
        IsMine: f.IsMine,
        IsLeague: f.IsLeague,
        Round: f.Round,
        RoundNumber: f.RoundNumber,
        KickOffOrder: f.KickOffOrder);

    private static IxreVia.Contracts.Holiday.HolidayMatchSheetDto Sheet(HolidayMatchSheet sheet) => new(
        Date: sheet.Date,
        Home: sheet.Home,
        Away: sheet.Away,
        Players: sheet.Players.Select(p => new IxreVia.Contracts.Holiday.HolidaySheetPlayerDto(
            p.UniqueId, p.Name, p.Position, p.Started, p.RatingX100, p.OnMinute, p.OffMinute)).ToList());
}
