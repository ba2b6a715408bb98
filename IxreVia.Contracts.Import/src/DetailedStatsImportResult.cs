namespace IxreVia.Contracts.Import;

// Outcome of resolving an Apply runs+match-history pair and importing the
// per-player per-comp-per-match detailed stats. A non-zero RunsFound with
// PlayersWritten==0 is a real signal (snapshot mismatch / unattributable runs),
// not an error — counted and surfaced.
public sealed record DetailedStatsImportResult(
    string Season,
    int RunsFound,
    int PlayersWritten,
    int RowsWritten,
    int SkippedNoHeader,
    int SkippedNoUid,
    int SkippedNoMinutes,
    int SkippedStale,
    // Per-stint club provenance. ClubFromHeader = run header had a club;
    // ClubFromCurrent = no header club but the player was already saved on exactly
    // one club, so that's the club they played these minutes for;
    // ClubUnknown = no header club and no unambiguous single current club
    // → club-less Detailed Stats row.
    int ClubFromHeader = 0,
    int ClubFromCurrent = 0,
    int ClubUnknown = 0,
    // Distinct player UIDs in the resolved run set with rows on more than one
    // club within this apply. Surfaced only, like PlayersWritten==0.
    int MultiClubPlayers = 0,
    // Count of match history rings actually read.
    int RingsRead = 0)
{
    /// <summary>
    /// Only header and UID skips count as unattributed; minute and stale skips don't. Zero runs
    /// yields 0.0 rather than dividing by zero. Example: 10 runs, 2 no header, 1 no UID gives 0.7.
    /// </summary>
    public double AttributionRate => RunsFound == 0
        ? 0.0
        : 1.0 - (double)(SkippedNoHeader + SkippedNoUid) / RunsFound;

    /// <summary>
    /// Share of stints with a known club; no stints yields 0.0. Example: 6 header, 2 current, 2
    /// unknown gives 0.8.
    /// </summary>
    public double ClubRate => ClubFromHeader + ClubFromCurrent + ClubUnknown == 0
        ? 0.0
        : (double)(ClubFromHeader + ClubFromCurrent) / (ClubFromHeader + ClubFromCurrent + ClubUnknown);
}
