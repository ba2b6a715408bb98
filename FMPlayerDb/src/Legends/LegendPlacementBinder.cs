using IxreVia.Contracts.Instructions;
using FMDatabase;

namespace FMPlayerDb.Legends;

/// <summary>
/// Turns an instruction file's authored name strings into the two name ids the write needs.
///
/// A name that is not in this save's name tables is left for the host: the legend keeps the host's name and a
/// note says so.
/// </summary>
public static class LegendPlacementBinder
{
    /// <param name="placements">The authored roster.</param>
    /// <param name="nameRows">This save's name-table rows. Null means no name is pinned and every legend keeps
    /// the host's name.</param>
    /// <param name="notes">Receives one line per legend whose name could not be pinned, for the export
    /// report.</param>
    public static IReadOnlyList<LegendPlacement> Bind(
        IReadOnlyList<LegendPlacementDto> placements,
        IReadOnlyList<NameTableEntry>? nameRows,
        int? reputationCap,
        IList<string>? notes = null)
    {
        ArgumentNullException.ThrowIfNull(placements);

        // Ordinal, first id wins.
        var firstNames = Index(nameRows, 0);
        // Table 0 holds first names and table 1 surnames. With null rows both indexes are empty.
        var surnames   = Index(nameRows, 1);

        var result = new List<LegendPlacement>(placements.Count);

        foreach (var dto in placements)
        {
            (uint first, uint last)? ids = null;
            // Both ids must resolve before any are kept, so a legend is never given half a name.
            if (nameRows is not null)
            {
                var first = Look(firstNames, dto.FirstName, dto.FirstNameAliases);
                var last  = Look(surnames,   dto.Surname,   dto.SurnameAliases);

                // When both names fail, the note quotes only the first name.
                if (first is { } f && last is { } l)
                    ids = (f, l);
                else
                    notes?.Add(
                        $"{dto.LegendName}: \"{(first is null ? dto.FirstName : dto.Surname)}\" is not in this " +
                        $"save's name tables, so he keeps {dto.HostName}'s name.");
            }

            result.Add(new LegendPlacement(
                dto.LegendName, dto.HostUid,
                dto.Attributes, dto.CurrentAbility, dto.PotentialAbility,
                dto.Positions, dto.Personality, dto.HeightCm,
                NameIds: ids,
                ReputationCap: reputationCap));
        }

        return result;
    }

    private static Dictionary<string, uint> Index(IReadOnlyList<NameTableEntry>? rows, int table)
    {
        var map = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (rows is null) return map;

        // TryAdd keeps the first id seen for a repeated spelling, and matching is case-sensitive.
        foreach (var row in rows)
            if (row.Table == table) map.TryAdd(row.Name, row.Id);

        return map;
    }

    /// <summary>The primary spelling wins; the aliases are tried in order after it. A name that neither
    /// matches nor aliases resolves to null.</summary>
    private static uint? Look(Dictionary<string, uint> index, string? name, IReadOnlyList<string> aliases)
    {
        // A null primary spelling goes straight to the aliases.
        if (name is not null && index.TryGetValue(name, out var id)) return id;
        // Null aliases count as none.
        foreach (var alias in aliases ?? [])
            if (index.TryGetValue(alias, out id)) return id;
        return null;
    }
}
