namespace FMDatabase.Save;

/// <summary>
/// One played position line in the 0.1p 'psts' block: the position the player logged games in
/// and how often. 'Position' is a position code such as 'AM-ML' or 'D-A/M-LC'.
/// </summary>
public sealed record PositionPlayed(int Slot, string Position, int Games, int Goals, int Assists, int CleanSheets, int AdditiveStat);

/// <summary>
/// One match in the 0.1p 'prsl' block, most recent first: the match rating and where it was played.
/// The year digit is the last digit of the match's season (2009 is 9).
/// </summary>
public sealed record RecentMatch(int RatingX10, int Competition, int YearDigit);

/// <summary>
/// The recent matches played during a season's ring seasons, grouped by competition.
/// 'RingMatches' is how many ring-iteration matches the record holds.
/// </summary>
public sealed record RingCompetitionSummary(int Competition, int Matches, int RingMatches)
{
    /// <summary>
    /// Fraction of the ring-iteration matches played in this competition.
    /// </summary>
    public double Share => RingMatches == 0 ? 0 : (double)Matches / RingMatches;
}

/// <summary>
/// A player's record from a save's 'stst' block, with up to four statistic lines in the block's
/// own order.
///
/// Lines are season iterations, newest first: this block holds at most four iterations — the
/// current season and up to three previous ones — and a player transferred this season carries
/// one line per season played for the club, so a five year veteran's record holds only the final
/// four seasons.
///
/// 'Components' gives the combined-career-total derivation: Total is the sum of its non-zero
/// components.
/// </summary>
public sealed record DetailedStatsPlayer(
    long Offset, uint? PersonRow, uint? TeamCode, IReadOnlyList<DetailedStatLine> Lines,
    DetailedStatLine? Total, IReadOnlyList<DetailedStatLine> Components,
    IReadOnlyList<PositionPlayed> PositionsPlayed, IReadOnlyList<RecentMatch> RecentMatches)
{
    /// <summary>
    /// True when at least one iteration saw playing time.
    /// </summary>
    public bool HasAppearances => Lines.Any(l => l.HasPlayingTime);

    /// <summary>
    /// True when the 0.1p block's per-position game counts sum to the season's own count.
    /// </summary>
    public bool PositionsCoverSeason =>
        PositionsPlayed is { Count: > 0 } positions && SeasonTotal is { } season
        && positions.Sum(p => p.Games) == season.CountedAppearances;

    /// <summary>
    /// The position the player logged the most games in, or null when none are logged.
    /// </summary>
    public PositionPlayed? MostPlayedPosition =>
        PositionsPlayed is { Count: > 0 } positions ? positions.MaxBy(p => p.Games) : null;

    /// <summary>
    /// The competition mix of the recent matches played during a season's ring seasons: the one
    /// that started that autumn (first year 'n') and the one that ended it ('n' plus one, mod 10).
    /// Returns the competition with the most such matches, its match count and the count of all
    /// the ring-iteration matches; null when no ring match is in the record.
    /// </summary>
    public RingCompetitionSummary? RingCompetition(int seasonStartYear)
    {
        // A null or empty record returns null, as no ring match can be found.
        if (RecentMatches is not { Count: > 0 } matches)
        {
            return null;
        }

        // Non-negative modulo, so a negative year still yields a digit from 0 to 9.
        var yearDigit = (seasonStartYear % 10 + 10) % 10;
        // Only last digits are compared: 2009 gives 9 and a ring digit of 0, so matches from 2019
        // or 2020 count as well.
        var ringYearDigit = (yearDigit + 1) % 10;
        var counts = new Dictionary<int, (int Matches, int Last)>();
        var total = 0;
        for (var i = 0; i < matches.Count; i++)
        {
            var m = matches[i];
            if (m.YearDigit != yearDigit && m.YearDigit != ringYearDigit)
            {
                continue;
            }

            // Total spans every competition and becomes the RingMatches denominator behind Share.
            total++;
            // Matches run newest first, so overwriting Last with i leaves the index of the
            // competition's oldest ring match. Indices are unique, so two competitions never share
            // the full (Matches, Last) key.
            counts[m.Competition] = counts.TryGetValue(m.Competition, out var c)
                ? (c.Matches + 1, i)
                : (1, i);
        }

        // Besides the no-ring-match case, this guard keeps MaxBy below off an empty dictionary,
        // where it would throw. Total is zero exactly when no competition was counted.
        if (total == 0)
        {
            return null;
        }

        // Ties break toward the competition whose oldest match in the record is oldest.
        var best = counts.MaxBy(c => (c.Value.Matches, c.Value.Last));
        return new RingCompetitionSummary(best.Key, best.Value.Matches, total);
    }

    /// <summary>
    /// The record version the iterations were read from. The version judges the iteration order
    /// only.
    /// </summary>
    public byte RecordVersion { get; init; }

    /// <summary>
    /// The season total for the club alone.
    ///
    /// For a version 7 record without a total block whose four iterations include playing time in
    /// the last one, the last three lines are earlier totals: the result is the one line among the
    /// first three that saw playing time, or null when there is not exactly one. Otherwise it is
    /// <see cref="SeasonTotal"/>.
    /// </summary>
    public DetailedStatLine? ClubSeasonTotal
    {
        get
        {
            // The count check runs before Lines[3], so a shorter list never indexes out of range.
            if (Total is not null || RecordVersion != 7 || Lines.Count != 4
                || !Lines[3].HasPlayingTime)
            {
                return SeasonTotal;
            }

            var played = Lines.Take(3).Where(l => l.HasPlayingTime).ToArray();
            // No played line, or two or more, among the first three gives null rather than picking
            // one.
            return played.Length == 1 ? played[0] : null;
        }
    }

    /// <summary>
    /// One season total: the total block when present, otherwise the single iteration that saw
    /// playing time. Null when no iteration, or more than one iteration, saw playing time: a
    /// player traded between this game's clubs in the same season carries one line per club, which
    /// belongs to the combined-total derivation rather than to either single club.
    /// </summary>
    public DetailedStatLine? SeasonTotal
    {
        get
        {
            if (Total is not null)
            {
                return Total;
            }

            var played = Lines.Where(l => l.HasPlayingTime).ToArray();
            // Several played lines mean one line per club, so none of them alone is the season
            // total.
            return played.Length == 1 ? played[0] : null;
        }
    }
}
