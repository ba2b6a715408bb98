/*
 * Builds the club-focused Holiday view of a career from two sources: the career database, which
 * supplies the managed club's squad, loanees, lookups and captured season figures, and the save
 * file, which supplies the competition world, stat lines, match sheets and roles. ReadCareer
 * gathers the database part into a HolidayCareer, and the second Read combines that with the save.
 * Stat lines are collected per player as a list of team-tagged runs, with leftovers from earlier
 * seasons dropped. Pick then chooses one run per squad or loan row using predicates about team
 * ownership. Match sheets are paired with the club's played fixtures, and each sheet is used at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using IxreVia.Contracts;
using FMDatabase;
using FMDatabase.Save;

namespace FMPlayerDb.Pages;

/// <summary>
/// Captures a career's club-scoped slice of a save: the managed club's squad and loanees from
/// <c>career.db</c> plus their stat lines and match sheets from the save, merged into the Holiday view.
/// </summary>
public static class HolidaySaveReader
{
    /// <summary>The merged Holiday view for a save slice (stats + captured figures + loans + match sheets).</summary>
    public static HolidayView Read(string databasePath, string savePath, DecompressedSave decompressed)
        => Read(ReadCareer(databasePath), savePath, decompressed);

    /// <summary>The save-free part: the managed club's squad, loanees and lookups from <c>career.db</c>.</summary>
    public static HolidayCareer ReadCareer(string databasePath)
    {
        var meta = DesktopCareerFiles.ReadMeta(databasePath);
        // A missing or non-numeric SaveManagedClubId becomes 0. The check below turns that into
        // the no-managed-club error.
        var managedClub = meta.TryGetValue("SaveManagedClubId", out var packed) && long.TryParse(packed, out var p)
            ? p : 0L;
        using var query = new PlayerQuery(databasePath);
        var members = query.ReadSquadPlayers().Where(m => m.ManagedClubId == managedClub).ToArray();
        // Failing here also guarantees that members[0] below exists.
        if (managedClub == 0 || members.Length == 0)
        {
            throw new InvalidOperationException("This save has no managed club to report on.");
        }
        var loanees = query.ReadLoanedOut(managedClub)
            .Select(l => new HolidayCareerLoanee(DbBacked(l), l.LoanClubId!.Value, l.LoanClub ?? l.LoanClubName ?? ""))
            .ToArray();
        // Captured figures are read only for the squad and loanee ids collected here.
        var known = members.Select(m => m.Player.UniqueId)
            .Concat(loanees.Select(l => l.Player.UniqueId)).ToHashSet();
        return new HolidayCareer(
            managedClub,
            members[0].ManagedClubShortName,
            members.Select(m => new HolidayCareerMember(m.TeamOrder, m.DisplayName, (uint)m.TeamCode,
                DbBacked(m.Player))).ToArray(),
            loanees,
            query.ReadTeamCodes().ToDictionary(),
            query.ReadTeamClubs().ToDictionary(),
            query.ReadCompetitions().Select(c => new HolidayCareerCompetition(c.Id, c.Name, c.Tier, c.NationName))
                .ToArray(),
            query.ReadCapturedFigures(known).Select(f => new HolidayCareerFigure(f.PlayerUniqueId, f.Season, f.Minutes,
                f.Starts, f.SubAppearances, f.Goals, f.Assists, f.PassAttempts)).ToArray(),
            query.ReadClubPlayerNames(managedClub));
    }

    /// <summary>
    /// The view is built from a HolidayCareer that the caller already holds, such as one from
    /// ReadCareer, plus the save path and its decompressed form.
    /// </summary>
    public static HolidayView Read(HolidayCareer career, string savePath, DecompressedSave decompressed)
    {
        var managedClub = career.ManagedClubId;
        var members = career.Members;
        // The first team's code: the club's own side in the world and on the match sheets.
        var firstTeam = members.MinBy(m => m.TeamOrder)!.TeamCode;
        var teamNames = career.TeamNames;
        var teamClubs = career.TeamClubs; // owner of each team code the game knows, for club identity
        var loanees = career.Loanees;
        var competitions = career.Competitions.ToDictionary(c => c.Id);

        var image = SaveContainer.Open(savePath);
        var read = SaveCompetitionReader.Read(image);
        var world = HolidayWorldBuilder.Build(
            read,
            code => teamNames.TryGetValue(code, out var name) ? name : $"Team {code}",
            id => competitions.TryGetValue(id, out var c) ? (c.Name, c.Tier) : null,
            firstTeam);
        // With no readable header the game date is null. LeftoverFigures then returns an empty
        // map, so no save line is skipped as a leftover.
        var gameDate = SaveGameLoadService.ReadHeader(savePath)?.GameDate;
        var wanted = members.Select(m => m.Player.UniqueId)
            .Concat(loanees.Select(l => l.Player.UniqueId)).ToHashSet();
        // This maps each wanted unique id to its save stat lines, one per team the player had a
        // club season total for, in the order the save yields them.
        var runs = ReadSeasons(decompressed, wanted, LeftoverFigures(career, gameDate));

        // The managed club's team codes, for club identity.
        var myCodes = members.Select(m => m.TeamCode).ToHashSet();

        // Without a stat line the player shows zero starts, sub appearances, goals and assists,
        // and a null rating.
        HolidaySquadPlayer Player(HolidayCareerPlayer row, DetailedStatLine? line, string? loanClub)
        {
            var positions = row.PositionSummary;
            var position = PositionFormatter.Abbreviate(positions);
            return line is null
                ? new HolidaySquadPlayer(row.UniqueId, row.Name, position, positions, 0, 0, 0, 0, null, loanClub)
                : new HolidaySquadPlayer(row.UniqueId, row.Name, position, positions,
                    line.Starts, line.SubAppearances, line.Goals, line.Assists, line.AverageRatingX100, loanClub);
        }

        // Members sharing a TeamOrder and DisplayName form one squad, ordered by TeamOrder. The
        // Loans squad is always appended last and is the only one flagged true.
        var squads = members
            .GroupBy(m => (m.TeamOrder, m.DisplayName))
            .OrderBy(g => g.Key.TeamOrder)
            .Select(g => new HolidaySquad(g.Key.DisplayName, g.Select(m =>
            {
                var row = m.Player;
                // The preferred run is one at a team code of ours or a code owned by the managed
                // club. The fallback also accepts runs with no team or with a team code absent
                // from the ownership map, but rejects codes owned by another club.
                return Player(row, Pick(runs, m.Player.UniqueId,
                    team => team is { } t && (myCodes.Contains(t)
                            || teamClubs.TryGetValue(t, out var c) && c == managedClub),
                    team => team is not { } t || !teamClubs.TryGetValue(t, out var c) || c == managedClub
                            || myCodes.Contains(t)), null);
            }).ToArray(), false))
            .Append(new HolidaySquad("Loans", loanees.Select(l =>
            {
                var row = l.Player;
                // The preferred run is at the loan club. Our own codes count only when the loan
                // club is the managed club. Failing that, the run with the most minutes among
                // those with no team, or with a code that is neither ours nor in the ownership
                // map, is used.
                return Player(row, Pick(runs, l.Player.UniqueId,
                    team => team is { } t && (l.LoanClubId == managedClub && myCodes.Contains(t)
                            || teamClubs.TryGetValue(t, out var c) && c == l.LoanClubId),
                    team => team is not { } t || !myCodes.Contains(t) && !teamClubs.ContainsKey(t)), l.LoanClub);
            }).ToArray(), true))
            .ToArray();

        // Competition nations, by competition id.
        var nations = competitions.Values
            .Where(c => !string.IsNullOrEmpty(c.NationName))
            .ToDictionary(c => c.Id, c => c.NationName!);
        // Match sheets are read for the first team's code, and roles are read in the same way
        // inside Roles.
        var kept = SaveMatchSheetReader.Read(image, firstTeam);
        var sheets = Sheets(career, read, kept, firstTeam, code => teamNames.TryGetValue(code, out var name)
            ? name : $"Team {code}", uid => decompressed.Index.ResolveRow(uid), Roles(image, firstTeam));

        return new HolidayView(career.ClubShortName, gameDate, DateTime.Now, world, squads, nations, sheets)
            .AtClubOnly();
    }

    /// <summary>
    /// The result has one entry per finished fixture of myTeam that found a matching sheet, in date
    /// order. Fixtures without a sheet are left out.
    /// </summary>
    public static IReadOnlyList<HolidayMatchSheet> Sheets(HolidayCareer career, SaveCompetitions read,
        IReadOnlyList<SaveMatchSheet> kept, uint myTeam, Func<uint, string> teamName,
        Func<uint, uint?> uidOfRow, IReadOnlyDictionary<(uint, uint), string>? roles = null)
    {
        if (kept.Count == 0)
        {
            return [];
        }
        // Names by unique id: the career's played names, overridden by the squad and the loanees.
        var names = new Dictionary<long, string>();
        // A null PlayedNames is treated as empty, so squad and loanee names still apply.
        foreach (var (unique, name) in career.PlayedNames ?? new Dictionary<long, string>())
        {
            names[unique] = name;
        }
        foreach (var row in career.Members.Select(m => m.Player).Concat(career.Loanees.Select(l => l.Player)))
        {
            names[row.UniqueId] = row.Name;
        }
        // Only fixtures with a result and with myTeam at home or away are kept, sorted by date.
        var mine = read.Fixtures
            .Where(f => f.Result is not null && (f.Home == myTeam || f.Away == myTeam))
            .OrderBy(f => f.Date)
            .ToList();
        // These are the season, home and away combinations whose stage maps to a competition. Only
        // these can claim a competition id, so a sheet carrying that id is kept away from an
        // unmapped fixture between the same sides.
        var named = mine.Select(f => (f.Season, f.Home, f.Away,
                competition: read.CompetitionByStage.TryGetValue(f.Stage, out var id) ? id : (uint?)null))
            .Where(n => n.competition is not null)
            .ToHashSet();
        // Ordering by Id makes the lowest-id sheet win when several sheets match one fixture.
        var sheets = kept.OrderBy(s => s.Id).ToList();
        var result = new List<HolidayMatchSheet>();
        foreach (var fixture in mine)
        {
            var competition = read.CompetitionByStage.TryGetValue(fixture.Stage, out var id) ? id : (uint?)null;
            // Example: a league fixture whose stage maps to competition 5 and a cup fixture with
            // no mapped stage, same season and sides. A sheet tagged 5 matches only the league
            // fixture, while an untagged sheet can match either.
            var sheet = sheets.FirstOrDefault(s => s.Season == fixture.Season && s.Home == fixture.Home
                && s.Away == fixture.Away && (competition is { } c
                    ? s.CompetitionId is null || s.CompetitionId == c
                    : s.CompetitionId is null || !named.Contains(
                        (s.Season, s.Home, s.Away, s.CompetitionId))));
            if (sheet is null)
            {
                continue;
            }
            // Removing the sheet stops a later fixture from matching it again.
            sheets.Remove(sheet);
            result.Add(new HolidayMatchSheet(
                fixture.Date, teamName(fixture.Home), teamName(fixture.Away),
                sheet.Players.Select(p =>
                {
                    var uid = uidOfRow(p.PersonRow);
                    // A row that does not resolve to a unique id, or an id with no known name, is
                    // shown as "Unknown player".
                    var name = uid is not null && names.TryGetValue(uid.Value, out var n) ? n : "Unknown player";
                    // Starters show their starting position and substitutes their final position.
                    var position = SaveMatchSheetReader.PositionName(p.Started ? p.StartPosition : p.EndPosition);
                    var role = roles?.GetValueOrDefault((sheet.Id, p.PersonRow));
                    return new HolidaySheetPlayer(uid, name, position, p.Started,
                        p.RatingX100, p.OnMinute, p.OffMinute, role);
                }).ToArray()));
        }
        return result;
    }

    /// <summary>The in-possession role of each of our players per match sheet, keyed by sheet and person row.</summary>
    public static IReadOnlyDictionary<(uint Sheet, uint PersonRow), string> Roles(
        SaveContainer.Image image, uint myTeam)
    {
        var roles = new Dictionary<(uint, uint), string>();
        IReadOnlyList<SaveMatchRoles> read;
        // A failed role read only drops the roles: the empty map is returned and sheets are built
        // with no role.
        try { read = SaveMatchRoleReader.Read(image, myTeam); }
        catch (Exception e) when (e is InvalidDataException or ArgumentException or IndexOutOfRangeException
            or InvalidOperationException)
        {
            return roles;
        }
        foreach (var sheet in read)
        {
            // Roles are taken from our side of each sheet. A sheet where myTeam is neither home
            // nor away adds nothing.
            var side = sheet.Home.Team == myTeam ? sheet.Home :
                sheet.Away.Team == myTeam ? sheet.Away : null;
            foreach (var player in side?.Players ?? [])
            {
                var role = RoleName(player.InPossessionRole);
                // Players whose flags are not a known role get no entry, so their lookup yields
                // null.
                if (role is not null)
                {
                    roles[(sheet.Id, player.PersonRow)] = role;
                }
            }
        }
        return roles;
    }

    /// <summary>
    /// The in-possession role for the flags, multi-word roles spaced
    /// (<c>InvertedWingback</c> -> <c>Inverted Wingback</c>), with the duty in brackets
    /// when there is one; <c>null</c> when the bits are not a known role.
    /// </summary>
    public static string? RoleName(ulong? flags)
    {
        // Null flags and flags with no in-possession role both return null.
        if (flags is not { } value || Fm27Roles.InPossession(value) is not { } role)
        {
            return null;
        }
        // A space is inserted only between a lowercase letter and the capital after it.
        // Consecutive capitals therefore stay together.
        var words = Regex.Replace(role, "(?<=[a-z])(?=[A-Z])", " ");
        return Fm27Roles.Duty(value) is { } duty ? $"{words} ({duty})" : words;
    }

    // ---- internals ----

    /// <summary>
    /// The picked stat line: the first run whose team passes, else the line of the run with the
    /// most minutes among those passing the fallback.
    /// </summary>
    private static DetailedStatLine? Pick(Dictionary<long, List<(uint? Team, DetailedStatLine Line)>> runs,
        long uid, Func<uint?, bool> wanted, Func<uint?, bool>? fallback = null)
    {
        if (!runs.TryGetValue(uid, out var lines))
        {
            return null;
        }

        // A missing match yields a default tuple whose Line is null, which lets ?? move on to the
        // fallback. Example: runs (team 7, 300 minutes) and (no team, 900 minutes), with no
        // preferred match and both passing the fallback, give the 900-minute line. A null fallback
        // accepts every run.
        return lines.FirstOrDefault(x => wanted(x.Team)).Line
               ?? lines.Where(x => fallback?.Invoke(x.Team) ?? true).OrderByDescending(x => x.Line.Minutes)
                   .Select(x => x.Line).FirstOrDefault();
    }

    /// <summary>
    /// Captured figures with minutes from seasons other than the game date's, by player. A save
    /// stat line equal to one of them is a leftover of an earlier season and is skipped.
    /// </summary>
    private static Dictionary<long, HashSet<Figure>> LeftoverFigures(
        HolidayCareer career, DateOnly? gameDate)
    {
        var leftovers = new Dictionary<long, HashSet<Figure>>();
        // With no game date or no captured rows nothing counts as a leftover.
        if (gameDate is not { } date || career.Captured is not { Count: > 0 } rows)
        {
            return leftovers;
        }
        var season = FmSeason.Label(date);
        // Rows with zero minutes and rows for the current season label are never treated as
        // leftovers.
        foreach (var row in rows.Where(f => f.Minutes > 0 && f.Season != season))
        {
            if (!leftovers.TryGetValue(row.UniqueId, out var set))
            {
                leftovers[row.UniqueId] = set = [];
            }
            // Figure compares by value, so a save line is a leftover only when all six numbers
            // equal a captured row's.
            set.Add(new Figure(row.Minutes, row.Starts, row.Substitutes, row.Goals, row.Assists, row.Passes));
        }
        return leftovers;
    }

    // A career.db player row in the Holiday shape.
    internal static HolidayCareerPlayer DbBacked(PlayerRow row) =>
        new(row.UniqueId, row.Name, row.PositionSummary ?? "");

    private static Dictionary<long, List<(uint? Team, DetailedStatLine Line)>> ReadSeasons(
        DecompressedSave save, HashSet<long> wanted, Dictionary<long, HashSet<Figure>> leftovers)
    {
        var runs = new Dictionary<long, List<(uint?, DetailedStatLine)>>();
        // Each player record may carry a club season total. Players lacking one, or lacking a
        // positive PersonRow, are skipped.
        foreach (var player in DetailedStatsReader.Read(save.File, 1000000))
        {
            // PersonRow is 1-based on disk and resolved through the index, never assumed.
            if (player.PersonRow is not > 0 || player.ClubSeasonTotal is not { } stats)
            {
                continue;
            }
            // Example: PersonRow 1 becomes index 0 before it is resolved to a unique id.
            var rowIndex = player.PersonRow!.Value - 1;
            if (save.Index.Resolve(rowIndex) is not { } uid || !wanted.Contains(uid))
            {
                continue;
            }
            // A line equal to a captured figure from another season is dropped, so an earlier
            // season's totals are not shown as this season's.
            if (leftovers.TryGetValue(uid, out var set)
                && set.Contains(new Figure(stats.Minutes, stats.Starts, stats.SubAppearances,
                    stats.Goals, stats.Assists, stats.PassAttempts)))
            {
                continue;
            }
            if (!runs.TryGetValue(uid, out var lines))
            {
                runs[uid] = lines = [];
            }
            // Lines are appended in reading order. Pick's first-match rule depends on this order.
            lines.Add((player.TeamCode, stats));
        }
        return runs;
    }

    /// <summary>
    /// Value equality over these six counts is what lets the leftover sets match save lines.
    /// </summary>
    private readonly record struct Figure(int Minutes, int Starts, int Substitutes, int Goals, int Assists,
        int Passes);
}
