
namespace FMDatabase.Save;

public sealed partial record UsedPlayerDataRows
{
    /// <summary>Build from grouped appearance summaries and the attached file data: one start per (player, club) at the earliest
    /// appearance, result rows per club in entry order, and caps per (player, team) for players the save resolves. Players absent from
    /// the save yield no caps. <see cref="Empty"/> when no data is attached.</summary>
    /// <param name="resolveRow">A record's person row to its save `players` row, or null when absent.</param>
    public static UsedPlayerDataRows From(UsedPlayerData? data, IReadOnlyList<AppearanceSummary> summaries, Func<uint, uint?> resolveRow, IReadOnlyDictionary<uint, uint> ordinalByClub)
    {
        ArgumentNullException.ThrowIfNull(summaries);
        ArgumentNullException.ThrowIfNull(resolveRow);
        ArgumentNullException.ThrowIfNull(ordinalByClub);
        // Without file data nothing is built, not even starts from the summaries.
        if (data is null) return Empty;
        // Undated summaries are dropped, and ties on the earliest date go to the lowest Kind. The
        // output is ordered by Uid, then ClubId.
        List<Start> starts = summaries.Where(static s => s.FirstPlayed is not null).GroupBy(static s => (s.Uid, s.ClubId))
            .Select(static g => g.OrderBy(static s => s.FirstPlayed).ThenBy(static s => s.Kind).First())
            .Select(static s => new Start(s.Uid, s.ClubId, s.FirstPlayed!.Value, s.Kind)).OrderBy(static s => s.Uid).ThenBy(static s => s.ClubId).ToList();

        List<Result> results = new();
        if (data.ClubResults is not null)
        {
            // Inverts the map so each value looks up its key. If values repeat, TryAdd keeps the
            // first key enumerated.
            Dictionary<uint, uint> clubRowByOrdinal = new(ordinalByClub.Count);
            foreach (KeyValuePair<uint, uint> pair in ordinalByClub)
            {
                (uint ordinal, uint rowId) = pair;
                clubRowByOrdinal.TryAdd(rowId, ordinal);
            }
            foreach (KeyValuePair<uint, IReadOnlyList<ClubResult>> entry in data.ClubResults.OrderBy(static e => e.Key))
            {
                (uint personPosition, IReadOnlyList<ClubResult> teams) = entry;
                // Entries with no match here are dropped with all their rows.
                if (clubRowByOrdinal.TryGetValue(personPosition, out uint clubId))
                {
                    for (int seq = 0; seq < teams.Count; seq++)
                    {
                        results.Add(new Result(clubId, seq, teams[seq]));
                    }
                }
            }
            results.Sort(static (a, b) => a.ClubId == b.ClubId ? a.Seq.CompareTo(b.Seq) : a.ClubId.CompareTo(b.ClubId));
        }

        List<International> caps = new();
        if (data.Internationals is not null)
        {
            // Only the first record per (uid, team) counts. Later ones are skipped, not merged.
            HashSet<(uint Uid, int Team)> emitted = new();
            foreach (NationTeamRecord record in data.Internationals)
            {
                // Null means the person is absent from the save, so the record yields no caps.
                uint? row = resolveRow(record.PersonRow);
                if (row is uint uid && emitted.Add((uid, record.Team)))
                {
                    for (int seq = 0; seq < record.Matches.Count; seq++) caps.Add(new International(uid, record.Team, seq, record.Matches[seq]));
                }
            }
            caps.Sort(static (a, b) => a.Uid == b.Uid ? (a.Team == b.Team ? a.Seq.CompareTo(b.Seq) : a.Team.CompareTo(b.Team)) : a.Uid.CompareTo(b.Uid));
        }
        return new UsedPlayerDataRows(starts, results, caps);
    }
}
