using FMDatabase;

namespace FMPlayerDb;

/// <summary>
/// One player's eligibility facts: the nations he may also play for (with the nationality-info
/// value that makes him eligible), the nations he has settled status in, and the games he has
/// played in each nation's divisions.
/// </summary>
public sealed record PlayerEligibilityRow(
    uint UniqueId,
    IReadOnlyList<(int NationId, byte Ntin)> SecondNations,
    IReadOnlyList<int> SettledStatusNations,
    IReadOnlyList<(int NationId, int Games)> DivisionGames);

/// <summary>
/// Reads a player's eligibility facts out of his biography's relationship list: the entries that
/// point at a nation, by relationship type.
/// </summary>
public static class EligibilityCollector
{
    private static readonly Lazy<NationIndex> Nations = new(NationIndex.Load);

    /// <param name="data">The file the biography is in.</param>
    /// <param name="bioStart">Where the biography starts.</param>
    /// <param name="isKnownNation">Keeps only the nations the caller knows; the rest are dropped.</param>
    /// <param name="layout">The record layout; the current game's when null.</param>
    public static PlayerEligibilityRow Collect(
        MappedFile data, uint uniqueId, int bioStart, Func<int, bool> isKnownNation, PersonRecordLayout? layout)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(isKnownNation);

        var second = new List<(int, byte)>();
        var settled = new List<int>();
        var division = new List<(int, int)>();
        foreach (var entry in PersonRelationships.Read(data, bioStart, layout ?? PersonRecordLayout.Fm26))
        {
            if (entry.Kind != PersonRelationshipKind.Nation)
                continue;
            var nationId = Nations.Value.NationId(entry.TargetOrdinal);
            if (nationId == 0 || !isKnownNation(nationId))
                continue;
            switch (entry.Type)
            {
                case PersonRelationshipType.SecondNationality:
                case PersonRelationshipType.SecondNationalityAlternate:
                    second.Add((nationId, (byte)entry.NationalityInfo));
                    break;
                case PersonRelationshipType.SettledStatus:
                    settled.Add(nationId);
                    break;
                case PersonRelationshipType.DivisionGames:
                    division.Add((nationId, entry.Payload));
                    break;
            }
        }
        return new PlayerEligibilityRow(uniqueId, second, settled, division);
    }
}
