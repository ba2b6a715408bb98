/*
 * Turns a season's competition records into display rows. From puts the league first, then won
 * cups, then the remaining cups, and Line phrases each one. A league row shows the club's ordinal
 * table position and a points line taken from the row flagged as the club's. A cup row shows "Won"
 * or a shortened round name and describes the last tie. ShortRound turns names such as "Third
 * round" into "R3" through Numbers, and Ordinal gives 11 to 13 "th" (112 → "112th", 22 → "22nd").
 */
using System.Collections.Generic;
using System.Linq;
using IxreVia.Contracts.SeasonReview;
using IxreVia.ViewModels.Competitions;

namespace IxreVia.ViewModels.SeasonReview;

public sealed record CompetitionLine(
    long CompetitionId,
    string Name,
    bool IsLeague,
    bool IsWon,
    string Result,
    string ResultLabel,
    string Summary)
{
    /// <summary>
    /// Matched case-insensitively, so "third round" also becomes "R3"; a word outside First to
    /// Sixth leaves the round name as given.
    /// </summary>
    private static readonly Dictionary<string, int> Numbers = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["First"] = 1,
        ["Second"] = 2,
        ["Third"] = 3,
        ["Fourth"] = 4,
        ["Fifth"] = 5,
        ["Sixth"] = 6
    };

    /// <summary>
    /// Competition-template outline for the Art cell, or "".
    /// </summary>
    public string Art { get; } = CompetitionTemplateCatalog.ArtFor(CompetitionId, Name);

    /// <summary>
    /// Art is set once, when the record is built, from CompetitionId and Name, so HasArt is false
    /// whenever the catalog returned "".
    /// </summary>
    public bool HasArt => Art.Length > 0;

    /// <summary>Silverware collected.</summary>
    public int Wins => IsWon ? 1 : 0;

    /// <summary>Order and phrase a season's competitions — league first, then the cups.</summary>
    public static IReadOnlyList<CompetitionLine> From(IReadOnlyList<SeasonCompetitionDto> competitions)
    {
        // The sort key is 0 for the league, 1 for a won cup and 2 for the rest, and the original
        // index breaks ties, so input order holds within each group.
        List<CompetitionLine> lines = [];

        // League first, then cups — won first, otherwise in the order given.
        lines.AddRange(competitions
            .Select((c, i) => new { c, i })
            .OrderBy(x => x.c.IsLeague ? 0 : (x.c.IsWon ? 1 : 2))
            .ThenBy(x => x.i)
            .Select(x => Line(x.c)));

        return lines;
    }

    private static CompetitionLine Line(SeasonCompetitionDto c)
    {
        // Null when WonOn has no value; otherwise day, short month name and four-digit year,
        // formatted in the current culture.
        string? wonWhen = c.WonOn is { } on ? $"Won {on:d MMM yyyy}" : null;

        if (c.IsLeague)
        {
            // A season counts as complete once everyone has played the same number of games,
            // at least a full double round-robin.
            SeasonTableRowDto? mine = c.Table.FirstOrDefault(r => r.IsMine);
            // Null when no table row is flagged as the club's; string.Join below drops nulls, so
            // the league Summary can end up empty.
            string? points = mine is null ? null : $"{mine.Points} pts · W{mine.Won} D{mine.Drawn} L{mine.Lost}";
            // For a 20-team table, every row must show the same Played count and the club must
            // have played at least 19 × 2 = 38 games; a one-row table never counts.
            bool madeIt = mine is not null && c.Table.Count > 1
                                           && c.Table.All(r => r.Played == mine.Played)
                                           && mine.Played >= (c.Table.Count - 1) * 2;
            return new(
                c.CompetitionId,
                c.Name,
                IsLeague: true,
                c.IsWon,
                Result: c.Position is { } position ? Ordinal(position) : "–",
                ResultLabel: madeIt || c.IsWon ? "Final position" : "Position",
                Summary: string.Join(" · ", new[] { wonWhen, points }.Where(s => s is not null)));
        }

        // The last tie decides the summary: a loss ('L') reads "Out to …", any other result reads
        // "Last: …", and a won cup appends "beat …" to the win date.
        SeasonTieDto? last = c.Ties.LastOrDefault();

        string summary = !c.IsWon
            ? last is null
                ? "No ties played"
                : last.Result == 'L' ? $"Out to {last.Opponent}, {last.Score}" : $"Last: {last.Opponent} {last.Score}"
            : last is null ? wonWhen! : $"{wonWhen} · beat {last.Opponent} {last.Score}";

        // Still in while the latest tie has no result yet.
        bool stillIn = !c.IsWon && c.Ties.Count > 0 && c.Ties[^1].Result is null;

        // "Still in" needs at least one tie whose latest result is still null; a cup with no ties
        // shows "Went out".
        return new(
            c.CompetitionId,
            c.Name,
            IsLeague: false,
            c.IsWon,
            Result: c.IsWon ? "Won" : ShortRound(c.Round),
            ResultLabel: c.IsWon ? "Winners" : stillIn ? "Still in" : "Went out",
            Summary: summary);
    }

    /// <summary>The round a cup run reached, shortened.</summary>
    public static string ShortRound(string round) => round switch
    {
        "Final"                                        => "F",
        "Semi-final" or "Semi-finals"                  => "SF",
        "Quarter-final" or "Quarter-finals"            => "QF",
        "Round of 16" or "Last 16"                     => "L16",
        "Round of 32" or "Last 32"                     => "L32",
        "" or null                                     => "–",
        { } r when r.StartsWith("Group", System.StringComparison.Ordinal) => "Group",
        { } r when r.EndsWith(" round", System.StringComparison.Ordinal)
                  && Numbers.TryGetValue(r[..^" round".Length], out int n) => $"R{n}",
        _                                              => round,
    };

    /// <summary>1st, 2nd, 3rd…</summary>
    public static string Ordinal(int n) => (n % 100) switch
    {
        >= 11 and <= 13 => $"{n}th",
        _ => (n % 10) switch
        {
            1 => $"{n}st",
            2 => $"{n}nd",
            3 => $"{n}rd",
            _ => $"{n}th"
        }
    };
}
