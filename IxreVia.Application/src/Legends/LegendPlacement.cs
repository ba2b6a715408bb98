using IxreVia.Contracts;
using FMDatabase;
using FMPlayerDb.Legends;

namespace IxreVia.Application.Legends;

/// <summary>
/// One legend worked out end to end: the candidate, the host it will be written
/// over, and the placement that write carries.
/// </summary>
public sealed record LegendPlan(
    LegendCandidate Legend,
    HostCandidate? Host,
    LegendPlacement? Placement,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Notes);

/// <summary>
/// Works a whole batch of imported records into placements.
/// </summary>
/// <remarks>
/// Each host is used at most once across the batch. When name tables are supplied, a
/// legend's first name and surname are looked up in them, aliases included.
/// </remarks>
public static class LegendPlacementPlanner
{
    /// <summary>
    /// One legend to one host, or none. A host is never shared between two legends.
    /// </summary>
    public static IReadOnlyList<LegendPlan> Plan(
        IReadOnlyList<LegendCandidate> legends,
        string databasePath,
        IReadOnlyList<NameTableEntry>? nameRows = null,
        int? reputationCap = null,
        int maxHostAge = 21,
        int maxHostCurrentAbility = 95,
        string? savePath = null)
    {
        ArgumentNullException.ThrowIfNull(legends);
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

        // Table 0 holds first names and table 1 surnames. With no rows both indexes are empty.
        var firstNames = Index(nameRows, 0);
        var surnames = Index(nameRows, 1);

        // A host is taken at most once across the whole batch.
        var usedHosts = new HashSet<uint>();
        var plans = new List<LegendPlan>();

        foreach (var legend in legends)
        {
            // This is a copy, so warnings added here never touch the legend's own list.
            var warnings = new List<string>(legend.Warnings);
            var notes = new List<string>();

            // A club-bound legend without a positive club id gets a plan with no host or
            // placement. Nothing is added to its warnings.
            if (!legend.FreeAgent && legend.HomeClubId <= 0)
            {
                plans.Add(new LegendPlan(legend, null, null, [.. warnings], notes));
                continue;
            }

            // A goalkeeping rating of 15 or more asks for a goalkeeper host.
            var goalkeeperWanted = legend.Positions is { Count: > 0 }
                                   && legend.Positions[0] >= 15;

            // Add returns false for a host claimed earlier, so the first unclaimed candidate is
            // taken and marked in one step; candidates after it stay free. When every returned
            // candidate is already claimed, the legend gets no host, even if the save holds more
            // players.
            var host = LegendHostFinder.Find(
                    databasePath,
                    new HostSearch(
                        ClubId: legend.HomeClubId,
                        FreeAgent: legend.FreeAgent,
                        GoalkeeperWanted: goalkeeperWanted,
                        PreferPositionKey: null,
                        MaxAge: maxHostAge,
                        MaxCurrentAbility: maxHostCurrentAbility),
                    savePath)
                .FirstOrDefault(h => usedHosts.Add((uint)h.UniqueId));

            if (host is null)
            {
                warnings.Add(legend.FreeAgent
                    ? "no unattached player in this save matched."
                    : $"no host at {legend.HomeClub}. Either the club is outside this save's loaded leagues, or nobody there is young and anonymous enough.");
                plans.Add(new LegendPlan(legend, null, null, [.. warnings], notes));
                continue;
            }

            if (host.IsSquadMember)
                notes.Add($"{host.Name} is a squad member, not a filler — overwriting him is visible.");

            (uint First, uint Second)? ids = null;
            // Ids are set only when both names resolve. Otherwise ids stay null and the host keeps
            // its name.
            if (nameRows is not null)
            {
                var f = Look(firstNames, legend.FirstName, legend.FirstNameAliases);
                var s = Look(surnames, legend.Surname, legend.SurnameAliases);
                if (f is { } fi && s is { } si)
                {
                    ids = (fi, si);
                    notes.Add($"named \"{legend.FirstName} {legend.Surname}\" (ids {fi}/{si})");
                }
                else
                {
                    // When both names are missing, only the first name is reported.
                    var word = f is null ? legend.FirstName : legend.Surname;
                    warnings.Add($"\"{word}\" is not in this save's name tables, so he would keep {host.Name}'s name. A row can be repurposed for it (§12).");
                }
            }
            else
                notes.Add($"no name tables supplied — he would keep {host.Name}'s name.");

            var placement = new LegendPlacement(
                Name: legend.Name,
                HostUid: (uint)host.UniqueId,
                Attributes: legend.Attributes,
                CurrentAbility: legend.CurrentAbility,
                PotentialAbility: legend.PotentialAbility,
                Positions: legend.Positions,
                Personality: legend.Personality,
                HeightCm: legend.HeightCm,
                NameIds: ids,
                ReputationCap: reputationCap);

            plans.Add(new LegendPlan(legend, host, placement, [.. warnings], notes));
        }

        return plans;
    }

    /// <summary>
    /// Placements for legends whose hosts are already chosen, in the legends' order.
    /// Legends without a host are skipped.
    /// </summary>
    public static IReadOnlyList<LegendPlacement> ForHosts(
        IReadOnlyList<LegendCandidate> legends,
        IReadOnlyDictionary<string, uint> hostByLegend,
        IReadOnlyList<NameTableEntry>? nameRows,
        int? reputationCap, IList<string>? notes = null)
    {
        ArgumentNullException.ThrowIfNull(legends);
        ArgumentNullException.ThrowIfNull(hostByLegend);
        // Unlike Plan, the lookup runs even with no name tables. The indexes are then empty, and
        // every legend gets the keep-the-host's-name note.
        var firstNames = Index(nameRows, 0);
        var surnames = Index(nameRows, 1);
        var list = new List<LegendPlacement>();
        foreach (var legend in legends)
        {
            // The map is keyed by the legend's full name. Legends absent from it are skipped
            // without a note.
            if (!hostByLegend.TryGetValue(legend.Name, out var host)) continue;
            (uint First, uint Second)? ids = null;
            var f = Look(firstNames, legend.FirstName, legend.FirstNameAliases);
            var s = Look(surnames, legend.Surname, legend.SurnameAliases);
            if (f is { } fi && s is { } si) ids = (fi, si);
            else notes?.Add($"{legend.Name}: \"{(f is null ? legend.FirstName : legend.Surname)}\" is not in this save's name tables — he keeps his host's name.");
            list.Add(new LegendPlacement(legend.Name, host, legend.Attributes, legend.CurrentAbility,
                legend.PotentialAbility, legend.Positions, legend.Personality, legend.HeightCm, null, ids, reputationCap));
        }
        return list;
    }

    /// <summary>Name → id for one name table, compared ordinally.</summary>
    private static Dictionary<string, uint> Index(IReadOnlyList<NameTableEntry>? rows, int table)
    {
        // The comparison is ordinal, so case and accents must match exactly.
        var map = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (rows is null) return map;
        foreach (var row in rows)
            if (row.Table == table)
                map.TryAdd(row.Name, row.Id);   // first occurrence wins
        return map;
    }

    /// <summary>
    /// The id of the name itself, or else of the first alias the table holds.
    /// </summary>
    private static uint? Look(Dictionary<string, uint> index, string name, IReadOnlyList<string> aliases)
    {
        // A null name falls through to the aliases, which are tried in list order.
        if (name is not null && index.TryGetValue(name, out var id))
            return id;
        foreach (var alias in aliases)
            if (index.TryGetValue(alias, out id))
                return id;
        return null;
    }
}
