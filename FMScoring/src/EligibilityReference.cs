/*
 * Loads the stock database's eligibility data from DuckDB into memory. Load runs its queries one
 * after another on the given connection: nations (names and placements), foreign-rule rows and
 * agreement memberships go into a NationTreatmentIndex, and two per-person nation tables become
 * lookup dictionaries. Every value is set once in the private constructor, which only Load calls.
 * The lookup helpers answer unknown ids with an empty result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using DuckDB.NET.Data;
using FMDatabase;

namespace FMScoring;

/// The stock database's eligibility reference: the placement tables of
/// <see cref="NationTreatmentIndex"/> plus the people that carry a second
/// nationality or a settled-status carve-out.
public sealed class EligibilityReference
{
    private EligibilityReference(
        NationTreatmentIndex treatments,
        IReadOnlyDictionary<int, string> nationNames,
        IReadOnlyDictionary<long, List<int>> secondNations,
        IReadOnlyDictionary<long, List<int>> settledNations)
    {
        Treatments = treatments;
        NationNames = nationNames;
        SecondNations = secondNations;
        SettledNations = settledNations;
    }

    public NationTreatmentIndex Treatments { get; }

    /// Nation display name by id.
    public IReadOnlyDictionary<int, string> NationNames { get; }

    /// Each person's second nationality, when the save records one.
    public IReadOnlyDictionary<long, List<int>> SecondNations { get; }

    /// Each person's settled-status reach.
    public IReadOnlyDictionary<long, List<int>> SettledNations { get; }

    /// <summary>
    /// Both a null id and an id missing from the nations table give an empty string.
    /// </summary>
    public string NationName(int? nationId) =>
        nationId is int id && NationNames.TryGetValue(id, out var n) ? n : "";

    public static EligibilityReference Load(DuckDBConnection connection)
    {
        // Fails with ArgumentNullException before any command is created.
        ArgumentNullException.ThrowIfNull(connection);

        var nationNames = new Dictionary<int, string>();
        var placements = new List<NationPlacement>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, Name, ContinentId, RegionId FROM nations ORDER BY Id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                // Name and placement are taken independently: a nation with a null name can still
                // be placed, and one missing either ContinentId or RegionId gets a name but no
                // placement.
                if (!reader.IsDBNull(1)) nationNames[id] = reader.GetString(1);
                if (!reader.IsDBNull(2) && !reader.IsDBNull(3))
                    placements.Add(new NationPlacement(id, reader.GetInt32(2), reader.GetInt32(3)));
            }
        }

        var foreignRules = new List<NationForeignRule>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = """
                SELECT OwnerNationId, List, Idx, NationId, ContinentId, ExcludedNationId,
                       RegionId, AgreementId, StartDate, EndDate
                  FROM nation_foreign_rule
                 ORDER BY OwnerNationId, List, Idx
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows whose List text does not parse as a NationTreatmentList are dropped without
                // error, so they never reach the index.
                if (!Enum.TryParse<NationTreatmentList>(reader.GetString(1), out var list))
                    continue;
                // Columns 3 to 7 may be null, and Integer maps each null to a null int;
                // OwnerNationId and Idx are read as required integers.
                foreignRules.Add(new NationForeignRule(
                    reader.GetInt32(0), list, reader.GetInt32(2),
                    Integer(reader, 3), Integer(reader, 4), Integer(reader, 5),
                    Integer(reader, 6), Integer(reader, 7),
                    Date(reader, 8), Date(reader, 9)));
            }
        }

        var memberships = new List<NationAgreementMembership>();
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT NationId, AgreementId, StartDate, EndDate FROM nation_agreement ORDER BY NationId, AgreementId";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                memberships.Add(new NationAgreementMembership(
                    reader.GetInt32(0), reader.GetInt32(1),
                    Date(reader, 2), Date(reader, 3)));
        }

        // The two per-person tables are read only after the three treatment queries have finished,
        // each with its own command and reader.
        return new EligibilityReference(
            new NationTreatmentIndex(foreignRules, memberships, placements),
            nationNames,
            ReadPlayerNations(connection, "player_second_nation"),
            ReadPlayerNations(connection, "player_settled_status"));
    }

    private static Dictionary<long, List<int>> ReadPlayerNations(DuckDBConnection connection, string table)
    {
        var byPerson = new Dictionary<long, List<int>>();
        using var cmd = connection.CreateCommand();
        // Ordering by UniqueId then NationId means each person's list comes out in ascending
        // nation order.
        cmd.CommandText = $"SELECT UniqueId, NationId FROM {table} ORDER BY UniqueId, NationId";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var uid = reader.GetInt64(0);
            // The first row for a person creates that person's list. A repeated (UniqueId,
            // NationId) pair is added again, so duplicates stay in the list.
            if (!byPerson.TryGetValue(uid, out var nations))
                byPerson[uid] = nations = new List<int>();
            nations.Add(reader.GetInt32(1));
        }

        return byPerson;
    }

    /// <summary>
    /// An unknown person gets a new empty list on each call, while a known person gets the stored
    /// list itself.
    /// </summary>
    public IReadOnlyList<int> SecondNationsOf(long uniqueId) =>
        SecondNations.TryGetValue(uniqueId, out var l) ? l : new List<int>();
    public IReadOnlyList<int> SettledNationsOf(long uniqueId) =>
        SettledNations.TryGetValue(uniqueId, out var l) ? l : new List<int>();

    private static int? Integer(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);

    /// <summary>
    /// Dates are stored as text. A null column and text that DateOnly.TryParse rejects under the
    /// current culture both give null.
    /// </summary>
    private static DateOnly? Date(DbDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal)
            ? null
            : DateOnly.TryParse(reader.GetString(ordinal), out var d) ? d : null;
}
