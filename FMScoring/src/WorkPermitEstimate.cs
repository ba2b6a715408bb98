using System.Globalization;

namespace FMScoring;

/// <summary>
/// The points estimate for a player coming into a nation that runs the points scheme (scheme 21): points
/// for his internationals in the last year against his nation's world rank, for his league minutes by
/// league band (<see cref="GbeLeagueBands"/>), and for his club's results from his start there
/// (<see cref="ClubPoints"/>), judged against <see cref="WorkPermitCutoffs"/>.
/// </summary>
/// <remarks>
/// The verdict is one of five tiers by how sure it is: "Will get a permit" and "Won't get a permit" are
/// clear of the pass mark on complete inputs; "Likely" passes and "Long shot" fails narrowly, or on
/// inputs that are incomplete or thin (a young player, a record the save does not hold, a move within
/// the last weeks); "Unknown" when his age is missing.
/// </remarks>
public static class WorkPermitEstimate
{
    public const string WillGet = "Will get a permit";
    public const string Likely = "Likely";
    public const string LongShot = "Long shot";
    public const string WontGet = "Won't get a permit";
    public const string Unknown = "Unknown";

    /// <summary>League points for a full season in each band, 1 the strongest; band 6 earns none.</summary>
    private static readonly int[] BandPoints = [0, 8, 6, 4, 3, 2, 0];

    /// <summary>The most league points any one season earns.</summary>
    private const int MaximumLeaguePoints = 8;

    /// <summary>International points for a full share of matches, by the nation's world rank.</summary>
    private static int RankPoints(int rank) => rank switch
    {
        <= 10 => 12,
        <= 20 => 10,
        <= 30 => 8,
        <= 50 => 6,
        _ => 4,
    };

    public static (string Verdict, string Reason) Evaluate(PermitEstimateInputs inputs, WorkPermitCutoffs? cutoffs = null)
    {
        var c = cutoffs ?? WorkPermitCutoffs.Default;

        if (inputs.Age is not int age)
            return (Unknown, "His age is not on record, and the points system turns on it.");
        if (age < c.MinimumAge)
            return (WontGet, $"At {age} he is under {c.MinimumAge}, and the points system admits no one younger.");
        if (inputs.AtClubUnderSameScheme)
            return (WillGet, $"He already plays in {inputs.ClubNationName ?? "a nation"}, under the same points system.");
        if (inputs.LivedInScheme && inputs.SpeaksEnglish)
            return (WillGet, "He has lived in a nation under this points system and speaks English, so he passes the citizenship test.");

        var (international, internationalNote, internationalKnown) = International(inputs, c);
        var (league, leagueNote) = League(inputs, c);
        var club = inputs.FreeAgent || inputs.Club is not { } points ? 0 : points.League + points.Continental;
        var total = international + league + club;

        var recentMove = inputs.GameDate is DateOnly today && inputs.MovedToNation is DateOnly moved
            && moved <= today && today.DayNumber - moved.DayNumber <= c.RecentMoveDays;
        var complete = internationalKnown && inputs.LeagueHistoryKnown && inputs.GameDate is not null
            && (inputs.FreeAgent || inputs.Club is not null) && age > c.YouthMaxAge && !recentMove;

        var margin = c.WillGetPoints - c.PassPoints;
        var verdict = total >= c.WillGetPoints ? (complete ? WillGet : Likely)
            : total >= c.PassPoints ? Likely
            : total >= c.PassPoints - margin || !complete ? LongShot
            : WontGet;

        var clubNote = inputs.FreeAgent ? "none as a free agent"
            : inputs.Club is { } known ? $"{club} from {known.ClubName ?? "his club"}'s results"
            : "none on record";
        var reason = string.Create(CultureInfo.InvariantCulture,
            $"{total} points against {c.PassPoints} to pass: internationals {international} ({internationalNote}), " +
            $"league minutes {league} ({leagueNote}), club results {clubNote}.");
        if (age <= c.YouthMaxAge) reason += $" At {age} the estimate is least sure.";
        if (recentMove) reason += " He moved nation within the last weeks, so his minutes there are thin.";
        return (verdict, reason);
    }

    /// <summary>
    /// His share of his nation's competitive matches in the year to the game date, scaled by the rank's
    /// points: all of them at 70 % or more, half from 30 %, a quarter from the minimum share. At career
    /// start, when the save's own log holds no such match yet, any recorded cap counts at the lowest share.
    /// </summary>
    private static (int Points, string Note, bool Known) International(PermitEstimateInputs inputs, WorkPermitCutoffs c)
    {
        if (inputs.NationRank is not int rank)
            return (0, $"{inputs.NationName ?? "his nation"} holds no world rank", inputs.NationName is not null);

        var matches = (inputs.National?.Matches ?? [])
            .Where(m => !m.Friendly && InLastYear(m, inputs.GameDate))
            .ToList();
        double share;
        string seen;
        if (matches.Count > 0)
        {
            var played = matches.Count(m => m.Played);
            share = played / (double)matches.Count;
            seen = $"{played} of {matches.Count} competitive matches in the last year";
        }
        else if (inputs.CareerStartInternationals && (inputs.CallUpRegister ?? inputs.Caps) is > 0)
        {
            share = c.MinimumShare;
            seen = $"{inputs.Caps ?? 0} caps on record before the save's own log";
        }
        else
        {
            share = 0;
            seen = "no competitive match in the last year";
        }

        var fraction = share >= 0.7 ? 1.0 : share >= 0.3 ? 0.5 : share >= c.MinimumShare ? 0.25 : 0.0;
        var points = (int)Math.Round(RankPoints(rank) * fraction, MidpointRounding.AwayFromZero);
        return (points, $"{seen}, {inputs.NationName ?? "his nation"} ranked {rank}",
            inputs.National is not null || inputs.CareerStartInternationals);
    }

    private static bool InLastYear(FMDatabase.Save.InternationalMatch match, DateOnly? gameDate)
    {
        if (gameDate is not DateOnly today) return true;
        var months = (today.Year - match.Year) * 12 + today.Month - match.Month;
        return months is >= 0 and < 12;
    }

    /// <summary>
    /// His best season's league minutes, each spell worth its band's points times the share of the season
    /// he played there (spells under the minimum share count for nothing). Without a league history he is
    /// read as a full season in his current league.
    /// </summary>
    private static (int Points, string Note) League(PermitEstimateInputs inputs, WorkPermitCutoffs c)
    {
        if (!inputs.LeagueHistoryKnown || inputs.RecentLeagues is null || inputs.RecentLeagues.Count == 0)
        {
            return inputs.CurrentLeagueBand is int band && !inputs.FreeAgent
                ? (Points(band), $"a season in {inputs.LeagueName ?? "his league"}, band {band}")
                : (0, "no league on record");
        }

        var best = inputs.RecentLeagues
            .Where(spell => spell.Share >= c.MinimumShare)
            .GroupBy(spell => spell.Season)
            .Select(season => season.Sum(spell => Points(spell.Band) * Math.Min(1.0, spell.Share)))
            .DefaultIfEmpty(0)
            .Max();
        var points = (int)Math.Round(Math.Min(MaximumLeaguePoints, best), MidpointRounding.AwayFromZero);
        var spells = inputs.RecentLeagues.Where(spell => spell.Share >= c.MinimumShare)
            .Select(spell => string.Create(CultureInfo.InvariantCulture, $"{spell.Share:P0} in band {spell.Band}"));
        var note = string.Join(", ", spells);
        return (points, note.Length == 0 ? "too few minutes to count" : note);

        static int Points(int band) => band is >= 1 and < 7 ? BandPoints[band] : 0;
    }
}
