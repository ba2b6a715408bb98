using System.Collections.Concurrent;
using System.Data.Common;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using IxreVia.Contracts.Staff;

namespace FMPlayerDb;

public sealed partial class PlayerQuery : IDisposable
{
    /// <summary>
    /// The staff relation: each staff member with the role ratings computed in SQL
    /// from their attributes, plus the best role, the job's role rating and its rank.
    /// </summary>
    private static string StaffSource(StaffGame game, IReadOnlySet<string> present, bool projected) {
        var projectedAttributes = StaffProjectionModel.Attributes.ToHashSet(StringComparer.Ordinal);
        var roles = StaffRoles.All.Select(r => (Role: r, Expression: StaffRatings.Expression(
            game, r, a => present.Contains(a) ? $"staff.\"{a}\"" : "NULL"))).ToArray();
        var roleColumns = projected
            ? string.Join(", ", StaffRoles.All.Select(r => $"{StaffRatings.Expression(
                game, r, a => projectedAttributes.Contains(a) ? $"sp.\"{a}\"" : "NULL")} AS \"Projected{r.Column}\""))
            : string.Join(", ", StaffRoles.All.Select(r => $"CAST(NULL AS INTEGER) AS \"Projected{r.Column}\""));
        var source = projected
            ? $"(SELECT staff.*, sp.CurrentAbility AS \"ProjectedCa\", {roleColumns} FROM staff " +
              "LEFT JOIN staff_projection sp ON sp.StaffId = staff.StaffId AND sp.Seasons = 3) staff"
            : "(SELECT *, CAST(NULL AS INTEGER) AS \"ProjectedCa\", " + roleColumns + " FROM staff) staff";
        var roleProjectedExpression = "GREATEST(" + string.Join(", ", StaffRoles.All.Select(r => "\"Projected" + r.Column + "\"")) + ")";
        var mental = string.Join(" + ", StaffTrainingStars.Mental.Select(a => $"\"{a}\""));
        var inputs = StaffTrainingStars.Areas.Select(a => TrainingStarsSql(a.Key, a.Weights, mental));
        var expectedPotential = present.Contains("PotentialAbilityIsRange") && present.Contains("PotentialAbilityMax")
            ? "CASE WHEN \"PotentialAbilityIsRange\" = 1 THEN \"PotentialAbilityMax\" ELSE \"PotentialAbility\" END"
            : "\"PotentialAbility\"";
        var headroom = present.Contains("PotentialAbility") && present.Contains("CurrentAbility")
            ? $"GREATEST(0, ({expectedPotential}) - \"CurrentAbility\") AS \"Headroom\""
            : "CAST(NULL AS INTEGER) AS \"Headroom\"";
        var columns = string.Join(", ", roles.Select(r => $"{r.Expression} AS \"{r.Role.Column}\"")
            .Concat(inputs).Append(headroom));
        var roleGreatest = "GREATEST(" + string.Join(", ", roles.Select(r => "\"" + r.Role.Column + "\"")) + ")";
        var roleBest = "CASE " + string.Join(" ", roles.Select(r =>
            $"WHEN \"{r.Role.Column}\" IS NOT NULL AND \"{r.Role.Column}\" = {roleGreatest} THEN '{r.Role.Label}'")) + " END";
        var jobCode = present.Contains("JobCode")
            ? "CASE " + string.Join(" ", roles.Select(r =>
                    $"WHEN \"JobCode\" IN ({string.Join(", ", r.Role.JobCodes)}) THEN '{r.Role.Key}'")) + " END"
            : "NULL";
        var roleKey = "CASE " + string.Join(" ", roles.Select(r =>
            $"WHEN \"JobRoleKey\" = '{r.Role.Key}' THEN \"{r.Role.Column}\"")) + " END";
        var projectedRoleKey = "CASE " + string.Join(" ", roles.Select(r =>
            $"WHEN \"JobRoleKey\" = '{r.Role.Key}' THEN \"Projected{r.Role.Column}\"")) + $" ELSE {roleProjectedExpression} END";
        return $"(SELECT *, CASE WHEN \"JobRoleCa\" IS NULL THEN NULL\n" +
            $"                ELSE CAST(ROUND(100 * percent_rank() OVER (PARTITION BY \"JobRoleKey\" ORDER BY \"JobRoleCa\")) AS INTEGER)\n" +
            "           END AS \"JobRoleRank\"\n" +
            $" FROM (SELECT *, {roleKey} AS \"JobRoleCa\", {projectedRoleKey} AS \"ProjectedJobRoleCa\"\n" +
            $"       FROM (SELECT *, {roleGreatest} AS \"BestRoleCa\", {roleBest} AS \"BestRole\", {jobCode} AS \"JobRoleKey\"\n" +
            $"             FROM (SELECT *, {columns} FROM {source}) staff_roles) staff_best) staff_job) staff";
    }

    /// <summary>
    /// The staff filters as a WHERE clause. Every user value is a parameter; range
    /// columns that are not in <paramref name="sqlFor"/> are skipped.
    /// </summary>
    private static string BuildStaffWhere(StaffFilter filter, List<(string Name, object Value)> parameters,
        IReadOnlyDictionary<string, string> sqlFor, IReadOnlySet<string> present, bool hasStaffInterest = false)
    {
        var clauses = new List<string>();
        if (!string.IsNullOrWhiteSpace(filter.Search)) {
            parameters.Add(("$staffSearch", "%" + filter.Search.Trim() + "%"));
            clauses.Add("(\"Name\" ILIKE $staffSearch OR \"CommonName\" ILIKE $staffSearch OR \"Surname\" ILIKE $staffSearch)");
        }
        if (!string.IsNullOrWhiteSpace(filter.Club)) {
            parameters.Add(("$staffClub", "%" + filter.Club.Trim() + "%"));
            clauses.Add("\"ClubName\" ILIKE $staffClub");
        }
        if (filter.ClubId is { } clubId) { parameters.Add(("$staffClubId", clubId)); clauses.Add("\"ClubId\" = $staffClubId"); }
        if (filter.Ids.Count > 0) clauses.Add($"\"StaffId\" IN ({string.Join(", ", filter.Ids.Select(i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)))})");
        if (filter.Jobs is { Count: > 0 }) {
            var names = new List<string>();
            for (var i = 0; i < filter.Jobs.Count; i++) {
                parameters.Add(($"$staffJob{i}", filter.Jobs[i]));
                names.Add($"$staffJob{i}");
            }
            clauses.Add($"\"Job\" IN ({string.Join(", ", names)})");
        }
        // Staff without a job code still match by their preferred job.
        if (filter.RoleJobCodes.Count > 0) {
            var codes = string.Join(", ", filter.RoleJobCodes.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            var wants = new List<string>();
            // PreferredJob may be missing from the schema; JobCode alone then decides.
            if (present.Contains("PreferredJob")) {
                for (var i = 0; i < filter.RolePreferredJobs.Count; i++) {
                    parameters.Add(($"$staffWants{i}", filter.RolePreferredJobs[i]));
                    wants.Add($"$staffWants{i}");
                }
            }
            clauses.Add(wants.Count == 0
                ? $"\"JobCode\" IN ({codes})"
                : $"(\"JobCode\" IN ({codes}) OR (\"JobCode\" IS NULL AND \"PreferredJob\" IN ({string.Join(", ", wants)})))");
        }
        if (filter.NationId is { } nation) { parameters.Add(("$staffNation", nation)); clauses.Add("\"NationId\" = $staffNation"); }
        if (filter.Employed is { } employed) clauses.Add(employed ? "\"JobCode\" IS NOT NULL" : "\"JobCode\" IS NULL");
        if (filter.ContractEndsBy is { Length: > 0 } endsBy && present.Contains("ContractExpiryDate")) {
            parameters.Add(("$staffEndsBy", endsBy));
            clauses.Add("(\"JobCode\" IS NULL OR (\"ContractExpiryDate\" > '1901-01-01' AND \"ContractExpiryDate\" <= $staffEndsBy))");
        }
        if (filter.InterestedOnly && hasStaffInterest) {
            parameters.Add(("$staffInterestRole", filter.RoleKey ?? ""));
            clauses.Add("\"StaffId\" IN (SELECT StaffId FROM staff_interest WHERE RoleKey = $staffInterestRole AND Interested)");
        }
        if (filter.MaxReputation is { } rep && present.Contains("CurrentReputation")) {
            parameters.Add(("$staffMaxRep", rep));
            clauses.Add("\"CurrentReputation\" <= $staffMaxRep");
        }
        var index = 0;
        foreach (var range in filter.Ranges) {
            if (!sqlFor.TryGetValue(range.Column, out var column)) continue;
            if (range.Min is { } min) { parameters.Add(($"$staffMin{index}", min)); clauses.Add($"{column} >= $staffMin{index}"); }
            if (range.Max is { } max) { parameters.Add(($"$staffMax{index}", max)); clauses.Add($"{column} <= $staffMax{index}"); }
            index++;
        }
        return clauses.Count == 0 ? "" : " WHERE " + string.Join(" AND ", clauses);
    }

    internal static List<AveragedColumn>? PeakColumns(IReadOnlyList<AveragedColumn>? terms) =>
        terms?.Select(t => t with { Column = MatchEngineScoreColumns.Peak(t.Column) }).ToList();

    private bool IsPlayerColumn(string column) => KnownColumns.Contains(column) && _playerColumns.Contains(column);
    private bool AreProjectedColumns(IReadOnlyList<AveragedColumn>? terms) => terms is null || terms.All(t =>
        t is not null && IsPlayerColumn(t.Column) && double.IsFinite(t.Scale)
        && !PairAverageColumns.Names.Contains(t.Column, StringComparer.OrdinalIgnoreCase)
        && (t.FamiliarityAt is not { } at
            || (IsPlayerColumn(MatchEngineScoreColumns.Adjusted(at)) && IsPlayerColumn(MatchEngineScoreColumns.Raw(at)))));

    /// <summary>The SQL for one role score term: a computed score expression or a plain column.</summary>
    internal static string Base(RoleScoreTerm term) => term.Field.EndsWith("Score", StringComparison.Ordinal)
        ? "(" + PlayerQuery.RoleScoreSql(SeasonStatFields.Find(term.Field).Score) + ")"
        : "g." + term.Field;
    /// <summary>A round-trippable SQL literal for a weight.</summary>
    internal static string Literal(double weight) => weight.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    private static string? MetaValue(string key, IReadOnlyDictionary<string, string> meta) => meta.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    private static string? MetaText(string key, IReadOnlyDictionary<string, string> meta) => meta.TryGetValue(key, out var value) && value.Length > 0 ? value : null;
    internal static string FormatDecimal(double value) => value.ToString("0.#######", System.Globalization.CultureInfo.InvariantCulture);

    private sealed partial record Schema(HashSet<string> Projected, HashSet<string> Filter,
        HashSet<string> ProjectedFilter, bool HasNames, HashSet<string> Player,
        bool HasRoleRatings, bool HasMatchExposure, bool HasTrainingRecords,
        bool HasTactics, bool HasSquadAvailability);

}
