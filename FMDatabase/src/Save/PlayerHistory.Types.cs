namespace FMDatabase.Save;

/// <summary>One player's band / appearance / minutes row. Order: Uid, Club, Band, Kind, Matches, Played, Available, Played-minutes, then the optional first-played date (null when none was recorded).</summary>
public readonly record struct AppearanceSummary(uint Uid, uint ClubId, int Band, int Kind, int Matches, int Played, int MinutesAvailable, int MinutesPlayed, DateOnly? FirstPlayed = null);

/// <summary>One club's minutes-log entries: team code + its matches.</summary>
public sealed record AppearanceLogClub(uint TeamCode, IReadOnlyList<LoggedMatch> Matches);

/// <summary>One international match: year, month, played flag, friendly flag, tournament id.</summary>
public readonly record struct InternationalMatch(int Year, int Month, bool Played, bool Friendly, int Tournament);

/// <summary>One national-team record: team id, the person row, and the match log.</summary>
public sealed record NationTeamRecord(int Team, uint PersonRow, IReadOnlyList<InternationalMatch> Matches);

/// <summary>One results-log entry of a player: the result kind, the result bucket, and the match date.</summary>
public readonly record struct ClubResult(int Kind, int Bucket, DateOnly Date);

/// <summary>The save-wide used-player tables: club appearance logs, national-team records, and club results logs.</summary>
public sealed record UsedPlayerData(
        IReadOnlyDictionary<uint, IReadOnlyList<AppearanceLogClub>> Appearances,
        IReadOnlyList<NationTeamRecord>? Internationals,
        IReadOnlyDictionary<uint, IReadOnlyList<ClubResult>> ClubResults,
        int? ClubRows);
