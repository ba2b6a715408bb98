using System.Collections.Generic;

namespace FMDatabase.Save;

/// <summary>A competition in the Holiday world, with its tables, rounds, position history
/// and past week tables.</summary>
public sealed record HolidayCompetition(uint Id, string Name, int Tier, bool IsLeague, bool IsMine, IReadOnlyList<IReadOnlyList<HolidayTableRow>> Tables, IReadOnlyList<HolidayRound> Rounds, IReadOnlyList<HolidayPosition> PositionHistory, IReadOnlyList<HolidayWeekTable> PastWeeks);

/// <summary>The top-level Holiday world model. Also carries PreviousSeasonCups
/// from the previous season.</summary>
public sealed record HolidayWorld(IReadOnlyList<HolidayCompetition> Competitions, IReadOnlyList<HolidayFixture> Fixtures, IReadOnlyList<HolidayCompetition> PreviousSeasonCups = null, int? PreviousSeason = default);
