/*
 * Builds the season review for one career season from five sources: the save as the holiday load
 * shows it, a JSON document filed per career, trophies, squad and scores from the career gateway,
 * season lines in the player database, and the squad planner's slots. SeasonsAsync lists the years
 * that can be asked for. ReadAsync gathers every source, and for the season in play it also writes
 * the result back into the document through FileAsync. A later read of that year, once the season
 * has rolled over, answers from that filing, completed by kept cups and the league history. The
 * nested Reads class holds the per-player lookups the DTO builders share. The planner must be
 * loaded before its slots are read, which ReadAsync awaits early.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using IxreVia.Contracts;
using IxreVia.Contracts.SeasonReview;
using IxreVia.Contracts.Squad;
using IxreVia.ViewModels.Hosting;
using IxreVia.ViewModels.SeasonReview;
using IxreVia.ViewModels.Squad;
using FMDatabase.Save;
using FMPlayerDb;
using FMPlayerDb.Pages;

namespace FMDbApp.Services;

/// <summary>
/// The season review, read from what this install already keeps: the save's competition tables
/// and fixtures, the squad the services publish, and the season lines filed to the player database.
///
/// Only the season being played is read from the save. It is filed as it is read, and a season
/// that has rolled over is answered from that filing, repaired and completed from the league history.
/// </summary>
public sealed class SeasonReviewSource(HolidayModeService holiday, PlayerDatabaseService database, ICareerGateway gateway, IPageStateStore pages, ICareerContext careers, SquadPlannerViewModel planner) : ISeasonReviewSource
{
    /// <summary>
    /// Injected services, kept for the lifetime of the source; none is checked for null here.
    /// </summary>
    private readonly HolidayModeService _holiday = holiday;
    private readonly PlayerDatabaseService _database = database;
    private readonly ICareerGateway _gateway = gateway;
    private readonly IPageStateStore _pages = pages;
    private readonly ICareerContext _careers = careers;
    private readonly SquadPlannerViewModel _planner = planner;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options read and
    /// write the filed document, so both sides stay in step.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // The game's position slots a tactic label stands for.
    private static readonly Dictionary<string, int[]> SlotPositions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GK"] = [0],
        ["SW"] = [1],
        ["DL"] = [2],
        ["DC"] = [3, 1],
        ["DCL"] = [3],
        ["DCR"] = [3],
        ["DR"] = [4],
        ["WBL"] = [13],
        ["WBR"] = [14],
        ["DM"] = [5],
        ["DML"] = [5],
        ["DMR"] = [5],
        ["ML"] = [6],
        ["MC"] = [7],
        ["MCL"] = [7],
        ["MCR"] = [7],
        ["MR"] = [8],
        ["AML"] = [9],
        ["AMC"] = [10],
        ["AMCL"] = [10],
        ["AMCR"] = [10],
        ["AMR"] = [11],
        ["ST"] = [12],
        ["STL"] = [12],
        ["STR"] = [12],
        ["STC"] = [12],
    };

    // The game's position slots a position key stands for, when the label is not known.
    private static readonly Dictionary<string, int[]> KeyPositions = new(StringComparer.Ordinal)
    {
        ["GK"] = [0],
        ["CB"] = [3, 1],
        ["FB"] = [2, 4],
        ["WB"] = [13, 14],
        ["DM"] = [5],
        ["CM"] = [7],
        ["AM"] = [10],
        ["W"] = [9, 11, 6, 8],
        ["ST"] = [12],
    };

    /// <summary>The seasons the review can be asked for, newest first: the filed ones, the ones a
    /// trophy was won in, the league history's, and the one being played, never a later one.</summary>
    public async Task<IReadOnlyList<int>> SeasonsAsync(CancellationToken ct = default)
    {
        // Without a ready career there is nothing to key the filing or the gateway calls on, so no
        // years are offered.
        var career = await _careers.EnsureLoadedAsync();
        if (career is not { IsReady: true }) return [];
        var load = await _holiday.LoadAsync();
        // The year the save's game date falls in; null when there is no view or no date, which
        // later disables the upper bound.
        var current = load.View?.GameDate is { } now ? FmSeason.StartYear(now) : (int?)null;
        var filed = await ReadDocumentAsync(career.Key, ct);
        // Filing keys are written by FileAsync as invariant-culture year strings, so they parse
        // back into start years.
        var years = filed.Seasons.Keys.Select(int.Parse).ToHashSet();
        foreach (var t in await _gateway.TrophiesAsync(career.Key, ct)) years.Add(t.Season);
        // The league history of the managed club adds years never filed; a null read counts as no
        // years.
        foreach (var year in _database.Read(q => q.ReadLeagueHistorySeasons(_database.ManagedClubId()))
                  ?? Array.Empty<int>()) years.Add(year);

        // The season in play is offered even before anything has been filed for it.
        if (current is { } loaded) years.Add(loaded);
        var context = new List<int>();
        // The set removes repeats; years after the current one are dropped only when the current
        // year is known. Example: years {2021, 2023, 2025} with current 2023 give [2023, 2021].
        context.AddRange(years.Where(y => current is null || y <= current).OrderByDescending(y => y));
        return context;
    }

    /// <summary>Everything the review shows for one career season, named by the year it began.</summary>
    public async Task<SeasonReviewDto> ReadAsync(int startYear, CancellationToken ct = default)
    {
        var career = await _careers.EnsureLoadedAsync();
        // Returns null, not an empty review, when the career is not ready.
        if (career is not { IsReady: true }) return null!;

        var load = await _holiday.LoadAsync();
        var view = load.View;
        // Null when the save gives no game date; then no year counts as current.
        var currentYear = view?.GameDate is { } now
            ? FmSeason.StartYear(now) : (int?)null;
        var document = await ReadDocumentAsync(career.Key, ct);
        var trophies = await _gateway.TrophiesAsync(career.Key, ct);
        var squad = await _gateway.SquadAsync(career.Key, ct);
        // The planner's Slots are read below for planned players, tactic slots and homes, so it
        // must be loaded first.
        await _planner.EnsureLoadedAsync();
        // The squad's ids must be unique, as ToDictionary throws on a repeated key.
        var roster = squad.Players.ToDictionary(p => p.UniqueId);
        // A season is read live only when it is the game date's season and a view exists; every
        // other year goes through the filing.
        var isCurrent = startYear == currentYear && view is not null;
        // Youth comes from the save's lower squads for the live season, else from the filed youth
        // list.
        IReadOnlyList<long> youth = isCurrent
            ? YouthIds(view!, roster)
            : document.Season(startYear)?.Youth ?? Array.Empty<long>();
        // A club id of zero or less means no managed club is known, and the club's own season
        // players are then not read.
        var club = _database.ManagedClubId();
        // Only rolled-over seasons use these per-club lines; the live season takes its squad from
        // the save.
        IReadOnlyList<SeasonClubPlayer> playedHere = !isCurrent && club > 0
            ? _database.Read(q => q.ReadClubSeasonPlayers(club, FmSeason.LabelForStartYear(startYear)))
              ?? Array.Empty<SeasonClubPlayer>()
            : Array.Empty<SeasonClubPlayer>();
        var firstTeam = isCurrent
            ? FirstTeam(view!)
            // A filed season lists its filed squad first, then whoever played for the club that
            // season, most minutes first.
            : (document.Season(startYear)?.Squad ?? Array.Empty<long>())
                .Concat(playedHere.OrderByDescending(p => p.Line.Minutes).Select(p => p.UniqueId))
                .Distinct()
                .Except(youth)
                .ToList();
        // Players placed in any planner slot now, so they can be read even if absent from the
        // judged season.
        var planned = _planner.Slots
            .SelectMany(s => s.NowEntries)
            .Select(e => e.Player?.Member.UniqueId)
            .OfType<long>();
        // Everyone whose lines are read: first team, youth, planned players and the filed squads
        // of the judged season and the two before. Example: for 2024 the filed squads of 2024,
        // 2023 and 2022.
        var everyone = firstTeam
            .Concat(youth)
            .Concat(planned)
            .Concat(Enumerable.Range(0, 3).SelectMany(i => document.Season(startYear - i)?.Squad ?? Array.Empty<long>()))
            .Distinct()
            .ToList();

        // Three seasons back and the one being judged, oldest first.
        var labels = Enumerable.Range(startYear - 3, 4).Select(FmSeason.LabelForStartYear).ToList();

        // Each database read may return null, which is treated as no lines.
        var lines = _database.Read(q => q.ReadSeasonLines(everyone, labels)) ?? Array.Empty<SeasonStatLine>();
        var abilities = _database.Read(q => q.ReadSeasonAbility(everyone, labels)) ?? Array.Empty<SeasonAbilityLine>();
        // The positions the seasons were played at.
        var positions = _database.Read(q => q.ReadSeasonPositions(everyone, labels)) ?? Array.Empty<SeasonPositionLine>();
        // The gateway is not asked for scores when there is nobody to score.
        var scores = everyone.Count == 0
            ? new Dictionary<long, SquadPlayerScoresDto>()
            : (await _gateway.SquadScoresAsync(career.Key, everyone, ct)).Players.ToDictionary(p => p.UniqueId);
        // The current season's ratings come from the squad sheets the save shows now.
        var ratings = isCurrent
            ? view!.Squads
                .SelectMany(s => s.Players)
                .Where(p => p.RatingX100 is not null)
                .GroupBy(p => p.UniqueId)
                .ToDictionary(g => g.Key, g => g.First().RatingX100)
            : new Dictionary<long, int?>();

        // The first ability reading filed for each player.
        var starts = _database.Read(q => q.ReadStartingAbility(everyone)) ?? Array.Empty<StartingAbilityLine>();
        // Without a game date the current year falls back to the judged year, so ages are not
        // shifted back. The club lines must not repeat an id, as ToDictionary would throw.
        var context = new Reads(startYear, currentYear ?? startYear, lines, abilities,
                                positions, scores, roster, document, ratings, isCurrent, playedHere.ToDictionary(p => p.UniqueId), starts);
        // Player yields null for an id with neither a roster entry nor a line for the season, and
        // those ids are dropped here.
        var current = firstTeam
            .Select(id => context.Player(id, null))
            .OfType<SeasonPlayerDto>()
            .ToList();
        // Only the live season names the squad a youth player sits in; filed seasons pass null.
        var youthPlayers = youth
            .Select(id => context.Player(id, isCurrent ? YouthLevel(view!, id) : null))
            .OfType<SeasonPlayerDto>()
            .ToList();
        // Sheet matches are limited to the judged year, so a rolled-over season adds sheet rows
        // only while the save still holds its sheets.
        var filedMatches = document.Season(startYear)?.Matches;
        var matches = PositionBreakdown.Merge(filedMatches, SheetMatches(view, startYear));

        // Both are assigned in each branch below.
        IReadOnlyList<SeasonCompetitionDto> competitions;
        SeasonTotalsDto? totals;
        if (isCurrent)
        {
            // ── the season being played: read from the save, and filed ──
            var filed = document.Season(startYear);
            // Each save competition is repaired, merged with what was filed, and then the league
            // history table is put first.
            competitions = WithLeagueHistory(
                SeasonRollover.Merge([.. Competitions(view!, trophies, startYear).Select(c => SeasonRollover.Repair(c, startYear))],
                                     filed?.Competitions, startYear),
                startYear);
            // Fresh totals are combined with the filed ones and the final competitions through
            // SeasonRollover.Totals.
            totals = SeasonRollover.Totals(Totals(startYear, competitions, current), filed?.Totals, competitions);
            // Only players with a current reading are filed. First team and youth are disjoint
            // through YouthIds's Except, so the dictionary gets no repeated key.
            await FileAsync(career.Key, document, startYear, view!.GameDate, competitions, totals, firstTeam, youth,
                            current.Concat(youthPlayers).Where(p => p.EffectiveCaNow is not null)
                                   .ToDictionary(p => p.UniqueId, p => p.EffectiveCaNow!.Value),
                            matches, ct);
        }
        else
        {
            // ── a season that has rolled over: what was filed then ──
            // A season never filed still shows the trophies the manager won that year.
            var filedSeason = document.Season(startYear);
            // An unfiled rolled-over season starts from its trophies alone; a filed one starts
            // from its repaired competitions.
            IReadOnlyList<SeasonCompetitionDto> kept = filedSeason is null
                ? TrophiesOnly(trophies, startYear)
                : filedSeason.Competitions.Select(c => SeasonRollover.Repair(c, startYear)).ToList();
            // The save still holds the cups of the season just finished.
            if (view?.World.PreviousSeason == startYear && view.World.PreviousSeasonCups is { Count: > 0 } stored)
                kept = WithCups(kept, Competitions(view, stored, trophies, startYear));
            // Leagues, cups with at least one tie and anything won are kept; then the league
            // history leads the list.
            competitions = WithLeagueHistory([.. kept.Where(c => c.IsLeague || c.Ties.Count > 0 || c.IsWon)], startYear);
            // After WithLeagueHistory, the first league is the history's table when one exists.
            var history = competitions.FirstOrDefault(c => c.IsLeague);
            var standing = history?.Table.FirstOrDefault(r => r.IsMine);
            // With no filed totals, totals come from the standing alone, with no average age, or
            // are null. With filed totals, points and goals are overwritten by the standing, or
            // rebuilt through SeasonRollover.Totals when there is none.
            var sealedTotals = filedSeason?.Totals;
            totals = sealedTotals is null
                ? standing is null ? null : new SeasonTotalsDto(startYear, standing.Points, standing.GoalsFor, standing.GoalsAgainst, null)
                : standing is not null
                    ? sealedTotals with { Points = standing.Points, GoalsFor = standing.GoalsFor, GoalsAgainst = standing.GoalsAgainst }
                    : SeasonRollover.Totals(sealedTotals, sealedTotals, competitions);
        }

        // The totals of the two seasons before this one and of this one, oldest first.
        var seasonTotals = Enumerable.Range(startYear - 3 + 1, 3)
            .Select(y =>
            {
                // The judged year reuses the totals worked out above rather than its filing.
                if (y == startYear) return totals;
                var filing = document.Season(y);
                // A year with no filed totals is dropped by OfType. Example: for 2024 the range is
                // 2022, 2023 and 2024.
                if (filing?.Totals is not { } filedTotals) return null;
                return SeasonRollover.Totals(filedTotals, filedTotals, [.. filing.Competitions.Select(c => SeasonRollover.Repair(c, y))]);
            })
            .OfType<SeasonTotalsDto>()
            .ToList();

        // The planned tactic's slots in possession, in planner order, so slot indexes line up with
        // playerSlots and Slots.
        var tacticSlots = _planner.Slots.Select(slot =>
        {
            var (length, width) = slot.GeometryFor(ScoringPhase.InPossession);
            return new PositionBreakdown.TacticSlot(slot.PositionFor(ScoringPhase.InPossession).Key, length, width);
        }).ToList();
        // The slot a player is planned in now.
        var playerSlots = new Dictionary<long, int>();
        // TryAdd keeps the first slot index when a player is planned in more than one slot.
        for (var i = 0; i < _planner.Slots.Count; i++)
            foreach (var player in _planner.Slots[i].NowEntries.Select(e => e.Player?.Member.UniqueId).OfType<long>())
                playerSlots.TryAdd(player, i);
        // Each player's home slot is worked out from the matches, the tactic shape and where he is
        // planned now.
        var homes = PositionBreakdown.HomeSlots(matches, tacticSlots, playerSlots);
        // Candidates for the slot table are the first team, the planned players and anyone with a
        // home slot, without repeats.
        var entries = Slots(context, firstTeam.Concat(planned).Concat(homes.Keys).Distinct().ToList(), homes);
        // The formation name is only passed on when there are slot entries to show it with.
        var formation = SquadFormations.Find(_planner.FormationKeyFor(ScoringPhase.InPossession))?.Name;

        // Names off the match sheets, for players no roster or line names.
        var sheetNames = (view?.Sheets ?? Array.Empty<HolidayMatchSheet>())
            .SelectMany(m => m.Players)
            .Where(p => p.UniqueId.HasValue)
            .GroupBy(p => p.UniqueId!.Value)
            .ToDictionary(g => g.Key, g => g.Last().Name);
        // Names come from the season's player first, then from the last name a match sheet gave
        // that id.
        var positionPlayers = PositionBreakdown.Players(matches, tacticSlots, id => context.Player(id, null)?.Name ?? sheetNames.GetValueOrDefault(id));

        // The review is returned as assembled; nothing is filed for rolled-over seasons.
        var result = new SeasonReviewDto(startYear, competitions, seasonTotals, current, youthPlayers, entries,
                                         entries.Count > 0 ? formation : null, positionPlayers);
        return result;
    }

    /// <summary>The positions the match sheets of the season show each rated player in.</summary>
    private static List<SeasonPositionMatchDto> SheetMatches(HolidayView? view, int startYear)
        => (view?.Sheets ?? Array.Empty<HolidayMatchSheet>())
            .Where(sheet => FmSeason.StartYear(sheet.Date) == startYear)
            .SelectMany(sheet => sheet.Players
                .Where(p => p.UniqueId.HasValue && p.RatingX100.HasValue && p.Position.Length > 0)
                .Select(p => new SeasonPositionMatchDto(sheet.Date, sheet.Home, sheet.Away, p.UniqueId!.Value, p.Position, p.Started,
                    p.RatingX100!.Value, Math.Max(0, p.OffMinute.GetValueOrDefault(90) - (p.Started ? 0 : p.OnMinute.GetValueOrDefault(90))), p.Role)))
            .ToList();

    /// <summary>The first squad that is not the loan list.</summary>
    private static List<long> FirstTeam(HolidayView view)
        => view.Squads
            .Where(s => !s.IsLoans)
            .Take(1)
            .SelectMany(s => s.Players)
            .Select(p => p.UniqueId)
            .Distinct()
            .ToList();

    /// <summary>Players of the other squads who are under 23 or not in the roster, and not in the first team.</summary>
    private static List<long> YouthIds(HolidayView view, IReadOnlyDictionary<long, SquadMemberDto> members)
        => view.Squads
            .Skip(1)
            .SelectMany(s => s.Players)
            .Select(p => p.UniqueId)
            .Distinct()
            .Where(id => !members.TryGetValue(id, out var member) || member.Age < 23)
            .Except(FirstTeam(view))
            .ToList();

    /// <summary>
    /// The name of the first non-loan squad after the first team that lists the player; null when
    /// he appears only in loan squads.
    /// </summary>
    private static string? YouthLevel(HolidayView view, long id)
        => view.Squads
            .Skip(1)
            .FirstOrDefault(s => !s.IsLoans && s.Players.Any(p => p.UniqueId == id))?.Name;

    /// <summary>
    /// Reads the live competitions of the save's world; the other overload also takes the kept
    /// previous-season cups.
    /// </summary>
    private static List<SeasonCompetitionDto> Competitions(HolidayView view, IReadOnlyList<ManagerTrophyDto> trophies, int startYear)
        => Competitions(view, view.World.Competitions, trophies, startYear);

    /// <summary>The club's league tables and cup runs, with the trophies won that season attached.</summary>
    private static List<SeasonCompetitionDto> Competitions(HolidayView view, IReadOnlyList<HolidayCompetition> competitions, IReadOnlyList<ManagerTrophyDto> trophies, int startYear)
    {
        // Only trophies of the judged season are attached.
        var won = trophies.Where(t => t.Season == startYear).ToList();
        // The club's own name is taken from its row in its league table, else from the view. It
        // tells home from away in each tie.
        var myName = view.World.Competitions
                         .Where(c => c.IsMine && c.IsLeague)
                         .SelectMany(c => c.Tables.SelectMany(t => t))
                         .FirstOrDefault(r => r.IsMine)?.Club
                     ?? view.Club;
        // Only competitions the club takes part in are turned into DTOs.
        var result = new List<SeasonCompetitionDto>();
        foreach (var competition in competitions.Where(c => c.IsMine))
        {
            // Matched to a trophy by competition id; null when not won.
            var wonOn = won.FirstOrDefault(t => t.CompetitionId == competition.Id)?.WonOn;
            if (competition.IsLeague)
            {
                // A league without a table holding the club's row is left out.
                var table = competition.Tables.FirstOrDefault(t => t.Any(r => r.IsMine));
                if (table is not null)
                    result.Add(new SeasonCompetitionDto(competition.Id, competition.Name, true,
                        table.First(r => r.IsMine).Position, null, wonOn,
                        [.. table.Select(r => new SeasonTableRowDto(r.Position, r.Club, r.Played, r.Won, r.Drawn, r.Lost, r.GoalsFor, r.GoalsAgainst, r.Points, r.IsMine))],
                        [], null));
            }
            else
            {
                // The club's ties in round date order, so the last tie names the furthest round
                // reached.
                var ties = competition.Rounds
                    .OrderBy(r => r.Date)
                    .SelectMany(r => r.Ties.Where(t => t.IsMine).Select(t => Tie(r.Name, t, myName)))
                    .ToList();
                // A cup with no ties is kept only when it was won.
                if (ties.Count != 0 || wonOn.HasValue)
                    result.Add(new SeasonCompetitionDto(competition.Id, competition.Name, false, null,
                        ties.LastOrDefault()?.Round, wonOn, [], ties, null));
            }
        }
        // A trophy whose competition the save no longer shows stands as its final.
        foreach (var trophy in won.Where(t => result.All(c => c.CompetitionId != t.CompetitionId)))
            result.Add(new SeasonCompetitionDto(trophy.CompetitionId, trophy.CompetitionName, false, null, "Final", trophy.WonOn, [], [], null));
        // Leagues and cups in save order, then trophies the save no longer lists.
        return result;
    }

    /// <summary>Puts the league history's table for the season first, in place of the league row.</summary>
    private IReadOnlyList<SeasonCompetitionDto> WithLeagueHistory(IReadOnlyList<SeasonCompetitionDto> competitions, int startYear)
    {
        // Without a managed club, or without a history table for the year, the list is returned
        // unchanged.
        var club = _database.ManagedClubId();
        if (club <= 0) return competitions;
        var history = _database.Read(q => q.ReadLeagueHistory(club, startYear));
        if (history is null) return competitions;
        // The club's history row gives the position; with no row it stays null.
        var mine = history.Table.FirstOrDefault(r => r.IsMine);
        // The league to replace is the first league, else the competition the history names by id;
        // its name, trophy date and zones carry over.
        var existing = competitions.FirstOrDefault(c => c.IsLeague)
                       ?? competitions.FirstOrDefault(c => c.CompetitionId == history.CompetitionId);
        var league = new SeasonCompetitionDto(history.CompetitionId, existing?.Name ?? history.Name, true, mine?.Position, null,
                                              existing?.WonOn, history.Table, [], existing?.Zones);
        // The history league leads, and the replaced entry is removed by reference so no other
        // entry is lost.
        return [league, .. competitions.Where(c => !ReferenceEquals(c, existing))];
    }

    /// <summary>Adds the cups the save kept, or takes a cup's longer run in place of the filed one.</summary>
    private static List<SeasonCompetitionDto> WithCups(IReadOnlyList<SeasonCompetitionDto> competitions, IReadOnlyList<SeasonCompetitionDto> cups)
    {
        // Works on a copy, so the list passed in is left as it was.
        var merged = competitions.ToList();
        foreach (var cup in cups.Where(c => !c.IsLeague))
        {
            // A cup missing from the list is added. A cup with more ties replaces the filed one.
            // Example: filed run of 2 ties, save run of 4, so the save's run wins and keeps the
            // filed trophy date if it has none.
            var index = merged.FindIndex(c => c.CompetitionId == cup.CompetitionId);
            if (index < 0)
                merged.Add(cup);
            else if (cup.Ties.Count > merged[index].Ties.Count)
                merged[index] = cup with { WonOn = cup.WonOn ?? merged[index].WonOn };
        }
        return merged;
    }

    /// <summary>
    /// A season with nothing filed shows each trophy won that year as a final with no ties.
    /// </summary>
    private static List<SeasonCompetitionDto> TrophiesOnly(IReadOnlyList<ManagerTrophyDto> trophies, int startYear)
        => trophies
            .Where(t => t.Season == startYear)
            .Select(t => new SeasonCompetitionDto(t.CompetitionId, t.CompetitionName, false, null, "Final", t.WonOn, [], [], null))
            .ToList();

    /// <summary>One of the club's cup ties, with its result as W, D or L; a draw settled on penalties
    /// takes the shoot-out's result.</summary>
    internal static SeasonTieDto Tie(string round, HolidayFixture fixture, string myName)
    {
        // Home is an exact name match; when neither side matches, the fixture counts as away and
        // the home side as opponent.
        var home = string.Equals(fixture.Home, myName, StringComparison.Ordinal);
        var opponent = home ? fixture.Away : fixture.Home;
        // An unplayed tie has no score text and no outcome.
        if (!fixture.IsPlayed) return new SeasonTieDto(round, fixture.Date, opponent, home, null, null);

        char? outcome = null;
        // Margin is from the club's side. Example: home, score 2-1, margin 1, outcome W; as away
        // it would be -1, so L.
        if (Goals(fixture.Score) is { } score)
        {
            var margin = home ? score.Home - score.Away : score.Away - score.Home;
            outcome = margin > 0 ? 'W' : margin < 0 ? 'L' : 'D';
        }
        // A draw whose note mentions penalties takes the first score in the note. Example: home
        // with 4-2 in the note gives 2, so W. A level shoot-out score counts as L, because only a
        // positive margin is a win.
        if (outcome == 'D' && fixture.Note.Contains("penalties", StringComparison.OrdinalIgnoreCase) && Goals(fixture.Note) is { } shootout)
            outcome = (home ? shootout.Home - shootout.Away : shootout.Away - shootout.Home) > 0 ? 'W' : 'L';

        // The note, when present, is appended to the score for display.
        var text = string.IsNullOrEmpty(fixture.Note) ? fixture.Score : fixture.Score + ", " + fixture.Note;
        return new SeasonTieDto(round, fixture.Date, opponent, home, text, outcome);
    }

    /// <summary>
    /// Reads the first two numbers joined by a dash, with optional spaces; null when there is none.
    /// </summary>
    private static (int Home, int Away)? Goals(string? text)
    {
        var match = Regex.Match(text ?? string.Empty, @"(\d+)\s*-\s*(\d+)");
        if (!match.Success) return null;
        return (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
    }

    /// <summary>The league standing's points and goals, and the squad's average age weighted by minutes.</summary>
    private static SeasonTotalsDto Totals(int startYear, IReadOnlyList<SeasonCompetitionDto> competitions, IReadOnlyList<SeasonPlayerDto> squad)
    {
        // Points and goals come from the club's row in the first league, and stay null without
        // one.
        var standing = competitions.FirstOrDefault(c => c.IsLeague)?.Table.FirstOrDefault(r => r.IsMine);
        // Average age weighted by minutes. Example: 1000 minutes at 20 and 3000 at 30 give 110000
        // / 4000 = 27.5. With no minutes played it is null.
        double minutes = squad.Sum(p => (double)p.Minutes);
        double? averageAge = minutes > 0
            ? Math.Round(squad.Sum(p => (double)p.Age * p.Minutes) / minutes, 1)
            : null;
        return new SeasonTotalsDto(startYear, standing?.Points, standing?.GoalsFor, standing?.GoalsAgainst, averageAge);
    }

    /// <summary>
    /// Three keys are shown under their tactic labels, a missing key as a dash, and any other key
    /// as it stands.
    /// </summary>
    private static string PositionLabel(string? key) => key switch
    {
        "CB" => "DC",
        "CM" => "MC",
        "AM" => "AMC",
        null => "–",
        _ => key,
    };

    /// <summary>
    /// Each slot of the planned tactic, with the players who played there over the last three seasons:
    /// the season in play from the match reports, a season with filed positions from those, and any
    /// other from the player's appearances if he is planned in the slot.
    /// </summary>
    private List<SeasonSlotDto> Slots(Reads reads, IReadOnlyList<long> candidates, IReadOnlyDictionary<long, PositionBreakdown.HomeSlot> homes)
    {
        // The judged year and the two before it. Example: 2024 gives 2022, 2023 and 2024.
        var years = Enumerable.Range(reads.StartYear - 3 + 1, 3).ToList();
        // Filed position lines grouped per player and season label.
        var positionSeasons = reads.Positions
            .GroupBy(p => (p.UniqueId, p.Season))
            .ToDictionary(g => g.Key, g => g.ToList());
        // A season counts as having filed positions once any player has a position line for it.
        var filedSeasons = reads.Positions.Select(p => p.Season).ToHashSet(StringComparer.Ordinal);
        var entries = new List<SeasonSlotDto>();
        // The index i matches the indexes in playerSlots and in the home slots.
        for (var i = 0; i < _planner.Slots.Count; i++)
        {
            var slot = _planner.Slots[i];
            var position = slot.PositionFor(ScoringPhase.InPossession);
            var (length, width) = slot.GeometryFor(ScoringPhase.InPossession);
            // The label's game slots are tried first, then the position key's. With neither, filed
            // positions can count no games here.
            int[] fm = SlotPositions.GetValueOrDefault(slot.Label) ?? KeyPositions.GetValueOrDefault(position.Key) ?? [];
            // Players planned in this slot now; they may take a season's appearances without
            // position data.
            var payroll = slot.NowEntries.Select(e => e.Player?.Member.UniqueId).OfType<long>().ToHashSet();
            var players = new List<SeasonSlotPlayerDto>();
            foreach (var id in candidates)
            {
                PositionBreakdown.HomeSlot? home = homes.TryGetValue(id, out var h) ? h : null;
                // Once any home slot exists, a player is listed only under his own home slot. With
                // none at all, every candidate is tried in every slot.
                if (homes.Count > 0 && home?.Slot != i) continue;
                var seasons = new List<SeasonSlotSeasonDto>();
                foreach (var year in years)
                {
                    var label = FmSeason.LabelForStartYear(year);
                    var line = reads.Line(id, year);
                    // A year with no line or no minutes adds nothing.
                    if (line is null || line.Minutes == 0) continue;
                    int apps; double fraction;
                    // For the judged year a home slot gives the appearances and the share of
                    // minutes, capped at all of them. Example: 900 of 1800 minutes gives 0.5.
                    if (home is { } hm && year == reads.StartYear)
                    {
                        apps = hm.Appearances;
                        fraction = line.Minutes > 0 ? Math.Min(1d, (double)hm.Minutes / line.Minutes) : 0d;
                    }
                    else if (filedSeasons.Contains(label))
                    {
                        // Filed positions give the games at this slot's game positions. Example:
                        // 12 of 30 games gives apps 12 and fraction 0.4.
                        var played = positionSeasons.GetValueOrDefault((id, label)) ?? [];
                        var total = played.Sum(p => p.Games);
                        apps = played.Where(p => fm.Contains(p.Slot)).Sum(p => p.Games);
                        fraction = total > 0 ? (double)apps / total : 0d;
                    }
                    else { apps = home is not null || payroll.Contains(id) ? line.Appearances : 0; fraction = apps > 0 ? 1 : 0; }
                    // Minutes are the line's minutes scaled by the fraction and rounded.
                    if (apps > 0) seasons.Add(new SeasonSlotSeasonDto(year, reads.Rating(id, year), (int)Math.Round(line.Minutes * fraction), apps));
                }
                // A player with no qualifying season in this slot is left out.
                if (seasons.Count == 0) continue;

                // His reading at this slot's position now; null when the scores have none.
                var ca = reads.Scores(id)?.Now.Positions.FirstOrDefault(p => p.Key == position.Key)?.EffectiveCa;
                // The season's opening and closing ability, worked out from his best reading now.
                var (start, end) = reads.EffectiveCa(id, reads.BestNow(id).Ca);
                // The slot's reading moved back by what he gained over the season.
                int? then = ca is { } nowCa && start is { } startCa && end is { } endCa ? nowCa - (endCa - startCa) : null;
                // Name and age fall back to a placeholder and 0 when the player cannot be built.
                var player = reads.Player(id, null);
                players.Add(new SeasonSlotPlayerDto(id, player?.Name ?? $"Player {id}", player?.Age ?? 0, seasons, then, ca));
            }
            // Length and width are divided by 100 for the DTO; the league's top reading for the
            // slot comes with them.
            entries.Add(new SeasonSlotDto(slot.Label, position.Key,
                length / 100d, width / 100d, slot.LeagueSpreadFor(ScoringPhase.InPossession)?.Top.EffectiveCa, players));
        }
        return entries;
    }

    /// <summary>
    /// A missing or blank filing, or one that fails to parse, gives an empty document.
    /// </summary>
    private async Task<SeasonReviewDocument> ReadDocumentAsync(string careerKey, CancellationToken ct)
    {
        var json = await _pages.SeasonReviewAsync(careerKey, ct);
        if (string.IsNullOrWhiteSpace(json)) return new SeasonReviewDocument();
        try
        {
            return JsonSerializer.Deserialize<SeasonReviewDocument>(json, Json) ?? new SeasonReviewDocument();
        }
        catch (JsonException)
        {
            // An unreadable filing is replaced by the empty document the next time FileAsync
            // saves.
            return new SeasonReviewDocument();
        }
    }

    /// <summary>Files the season, unless what is filed was read at a later game date.</summary>
    private async Task FileAsync(string careerKey, SeasonReviewDocument document, int startYear, DateOnly? gameDate,
                                 IReadOnlyList<SeasonCompetitionDto> competitions, SeasonTotalsDto? totals,
                                 IReadOnlyList<long> squad, IReadOnlyList<long> youth, Dictionary<long, int> effectiveCa,
                                 IReadOnlyList<SeasonPositionMatchDto> matches, CancellationToken ct)
    {
        // Skipped only when both dates exist and the stored one is later; a missing date on either
        // side still files.
        if (document.Season(startYear) is { GameDate: { } filedOn } && gameDate is { } date && date < filedOn) return;
        // The year key is written invariant-culture, the form SeasonsAsync parses back.
        document.Seasons[startYear.ToString(CultureInfo.InvariantCulture)] =
            new SeasonFiling(gameDate, competitions, totals, squad, youth, effectiveCa, matches);
        // The whole document, all seasons included, is written back.
        await _pages.SaveSeasonReviewAsync(careerKey, JsonSerializer.Serialize(document, Json), ct);
    }

    /// <summary>
    /// Lookups for one judged season, shared by the player, slot and ability builders.
    /// </summary>
    private sealed class Reads(int startYear, int currentYear, IReadOnlyList<SeasonStatLine> lines, IReadOnlyList<SeasonAbilityLine> abilities,
                               IReadOnlyList<SeasonPositionLine> positions, IReadOnlyDictionary<long, SquadPlayerScoresDto> scores,
                               IReadOnlyDictionary<long, SquadMemberDto> members, SeasonReviewDocument document,
                               IReadOnlyDictionary<long, int?> currentRatings, bool isCurrent,
                               IReadOnlyDictionary<long, SeasonClubPlayer> playedHere,
                               IReadOnlyList<StartingAbilityLine> starts)
    {
        /// <summary>
        /// The first starting reading per player is kept; any others are ignored.
        /// </summary>
        private readonly Dictionary<long, StartingAbilityLine> _starts =
            starts.GroupBy(s => s.UniqueId).ToDictionary(g => g.Key, g => g.First());
        public int StartYear => startYear;
        public IReadOnlyList<SeasonPositionLine> Positions => positions;
        /// <summary>
        /// A player may have only one line per season label, since ToDictionary throws on a repeat;
        /// the same holds for abilities.
        /// </summary>
        private readonly Dictionary<ValueTuple<long, string>, SeasonStatLine> _lines =
            lines.ToDictionary(l => (l.UniqueId, l.Season));
        private readonly Dictionary<ValueTuple<long, string>, SeasonAbilityLine> _abilities =
            abilities.ToDictionary(a => (a.UniqueId, a.Season));

        /// <summary>The season's line; for the judged season, the club's own line for a player who played for it.</summary>
        public SeasonStatLine? Line(long id, int year) => year == startYear && playedHere.TryGetValue(id, out var transient)
                                                            ? transient.Line
                                                          : _lines.GetValueOrDefault((id, FmSeason.LabelForStartYear(year)));

        /// <summary>
        /// The live season prefers the rating on the save's squad sheets; otherwise the line's
        /// rating is used.
        /// </summary>
        public int? Rating(long id, int year) => year == startYear && isCurrent && currentRatings.TryGetValue(id, out var now)
            ? now : Line(id, year)?.RatingX100;

        /// <summary>
        /// Null for a player the gateway did not score.
        /// </summary>
        public SquadPlayerScoresDto? Scores(long id) => scores.GetValueOrDefault(id);

        /// <summary>His best reading now, and the position it was taken at.</summary>
        public (int? Ca, string? Position) BestNow(long id)
        {
            var s = Scores(id);
            // Only positions with a reading count; with none, both parts are null.
            var best = s?.Now.Positions.Where(p => p.EffectiveCa is not null).MaxBy(p => p.EffectiveCa);
            // Position and reading come from the same best entry.
            return (best?.EffectiveCa, best?.Key);
        }

        /// <summary>
        /// The season's opening and closing ability. <paramref name="now"/> is today's figure; a
        /// rolled-over season reads its closing figure from its filing.
        /// </summary>
        public (int? Start, int? End) EffectiveCa(long id, int? now)
        {
            // A rolled-over season's closing figure is its filed one, and the live season's is
            // today's.
            var current = !isCurrent
                ? (document.Season(startYear)?.EffectiveCa.TryGetValue(id, out var filed) == true ? filed : null) : now;
            // Without a closing figure there is no opening one either.
            if (current is null) return (null, null);
            // The previous season's filed closing figure is the opening figure when there is one.
            if (document.Season(startYear - 1)?.EffectiveCa.TryGetValue(id, out var courseCa) == true)
                return (courseCa, current);
            // Otherwise the change in current ability over the season is measured and taken off
            // the closing figure.
            var courseNow = isCurrent ? Scores(id)?.Now.CurrentAbility
                                             : _abilities.GetValueOrDefault((id, FmSeason.LabelForStartYear(startYear)))?.CurrentAbility;
            var courseBefore = _abilities.GetValueOrDefault((id, FmSeason.LabelForStartYear(startYear - 1)));
            int? courseStart;
            // The opening ability is last season's reading, or his first reading when it falls in
            // this season.
            if (courseBefore is not null) courseStart = courseBefore.CurrentAbility;
            else if (_starts.TryGetValue(id, out var started) && FmSeason.StartYear(started.FirstSeen) == startYear)
                courseStart = started.CurrentAbility;
            else
                courseStart = null;
            // With either end of that change missing, only the closing figure is known.
            if (courseNow is not { } nowCa || courseStart is not { } startCa) return (null, current);
            var gained = nowCa - startCa;
            // Example: closing 140, ability 120 at start and 130 now, so he gained 10 and opened
            // at 130.
            return (current - gained, current);
        }

        public SeasonPlayerDto? Player(long id, string? squadName)
        {
            // A player may come from the roster, the club's season lines, or both.
            members.TryGetValue(id, out var member);
            playedHere.TryGetValue(id, out var transient);
            var line = Line(id, startYear);
            // A player with neither a roster entry nor a line for the season is not shown.
            if (member is null && line is null) return null;
            // Ages are today's, taken back one year per season behind the current one.
            var (ca, positionKey) = BestNow(id);
            // Opening and closing ability come from his best reading now.
            var (start, end) = EffectiveCa(id, ca);
            var age = member?.Age ?? transient?.Age;
            var yearsBehind = currentYear - startYear;
            // Example: current 2025, judged 2023, age 24 now, so he is shown at 22. A result of
            // zero or less is shown as 0.
            var ageThen = age is null ? (int?)null : age.Value - yearsBehind;
            var ageAtStart = ageThen is > 0 ? ageThen.Value : 0;
            // A loaned player shows his line's club and division; others show the squad name
            // passed in.
            var loaned = member?.Squad == "On loan";
            return new SeasonPlayerDto(
                id,
                member?.Name ?? transient?.Name ?? $"Player {id}",
                Math.Max(ageAtStart, 0),
                PositionLabel(positionKey), line?.Appearances ?? 0, line?.Minutes ?? 0,
                line?.Goals ?? 0, line?.Assists ?? 0,
                Rating(id, startYear), Rating(id, startYear - 1),
                start, end,
                loaned ? line?.ClubName : null,
                loaned ? line?.Division : squadName,
                isCurrent ? BestPeak(id) : null);
        }

        /// <summary>
        /// The highest ability his projection says he can grow to across his positions, or nothing
        /// when the projection was not computed.
        /// </summary>
        private int? BestPeak(long id)
        {
            // No peak without a projected future.
            var future = Scores(id)?.Future;
            if (future is null || !future.IsProjected) return null;
            // Max of nullable values over no positions gives null.
            return future.Positions.Where(p => p.EffectiveCa is not null).Max(p => p.EffectiveCa);
        }
    }
}
