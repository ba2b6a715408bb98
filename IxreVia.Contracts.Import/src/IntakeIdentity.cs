/*
 * Immutable record for one identity, plus a derived in-game nation id.
 */
using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

public sealed record IntakeIdentity(uint Uid, string Name, int Age, string Nation, int NationId, string PositionSummary,
    bool IsGoalkeeper, IReadOnlyList<int> Positions, IReadOnlyList<int> Attributes, int CurrentAbility, int PotentialAbility,
    string Source, string GameName = "", int RecordNationId = 0, IReadOnlyList<int>? Personality = null)
{
    /// <summary>
    /// A RecordNationId of 0 falls back to NationId: NationId 5 with RecordNationId 0 gives 5, but
    /// RecordNationId 12 gives 12.
    /// </summary>
    public int NationIdInGame => RecordNationId == 0 ? NationId : RecordNationId;
}
