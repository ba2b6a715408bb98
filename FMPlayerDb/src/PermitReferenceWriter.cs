/*
 * Writes permit reference data into an already open SQLite connection inside one transaction.
 * Write prepares two reusable insert commands, one for permit blocks and one for permit rules. The
 * local Scope function fills their shared parameters for each nation or competition, writing one
 * block row and then one rule row per item. It then writes the currency catalogue, rebuilds the
 * currency code rows by matching each mapping to a currency by exact name, and updates nations'
 * ranking points and world positions. Nothing persists unless the final commit is reached, because
 * disposing an uncommitted transaction rolls it back.
 */
using FMDatabase;
using FMDatabase.EllaDex;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>How many permit rules, permit blocks, currencies and nation ranking rows one write
/// produced.</summary>
public readonly record struct PermitReferenceCounts(long Rules, long Blocks, long Currencies, long Rankings);

/// <summary>Writes the tournament-permit reference data into the player database: the permit rules
/// of nations and competitions, the currency catalogue and codes, and the nations' ranking points.</summary>
public static class PermitReferenceWriter
{
    /// <summary>Writes the ruleset, the currency catalogue and the ranking points and commits
    /// one transaction.</summary>
    /// <exception cref="ArgumentNullException">A required argument is null.</exception>
    public static PermitReferenceCounts Write(SqliteConnection connection, CompetitionRuleSet rules,
        IReadOnlyDictionary<int, Currency> currencies, IReadOnlyDictionary<int, double> rankingPoints)
    {
        // These checks run before the transaction opens, so a null argument leaves the database
        // untouched.
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(currencies);
        ArgumentNullException.ThrowIfNull(rankingPoints);

        using SqliteTransaction transaction = connection.BeginTransaction();
        // These counters are captured by Scope and grow only after each execute returns, so a
        // failing insert is not counted.
        long ruleRows = 0, blockRows = 0;

        using SqliteCommand blocks = connection.CreateCommand();
        using SqliteCommand command = connection.CreateCommand();
        blocks.Transaction = transaction;
        blocks.CommandText = """
            INSERT OR REPLACE INTO permit_rule_blocks (Scope, ScopeId, SourceMember, State)
            VALUES ($scope, $scopeId, $member, $state);
            """;
        // Each parameter is created once, and only its Value changes per row, so the same command
        // object serves every block.
        SqliteParameter blockScope = Parameter(blocks, "$scope");
        SqliteParameter blockId = Parameter(blocks, "$scopeId");
        SqliteParameter blockMember = Parameter(blocks, "$member");
        SqliteParameter blockState = Parameter(blocks, "$state");
        command.Transaction = transaction;
        command.CommandText = """
            INSERT OR REPLACE INTO permit_rules
                (Scope, ScopeId, RuleTag, SourceMember, SchemeId, SchemeName, DecisionDate,
                 ParamInt, ParamCash, ParamCurrency, ParamCashGbp, CostCash, IsStaffRule)
            VALUES ($scope, $scopeId, $tag, $member, $scheme, $schemeName, $decision,
                    $paramInt, $paramCash, $currency, $gbp, $cost, $staff);
            """;
        SqliteParameter scope = Parameter(command, "$scope"), scopeId = Parameter(command, "$scopeId");
        SqliteParameter tag = Parameter(command, "$tag"), member = Parameter(command, "$member");
        SqliteParameter scheme = Parameter(command, "$scheme"), schemeName = Parameter(command, "$schemeName");
        SqliteParameter decision = Parameter(command, "$decision"), paramInt = Parameter(command, "$paramInt");
        SqliteParameter paramCash = Parameter(command, "$paramCash"), currency = Parameter(command, "$currency");
        SqliteParameter gbp = Parameter(command, "$gbp"), cost = Parameter(command, "$cost");
        SqliteParameter staff = Parameter(command, "$staff");

        // Writes the block row first, then sets scope, id and member on the rule command once,
        // because they are the same for every rule in the block. An empty items list still
        // produces a block row, so blockRows counts scopes written, not rules.
        void Scope(string scopeName, long id, string? source, PermitBlockState state,
            IReadOnlyList<PermitRule> items)
        {
            blockScope.Value = scopeName;
            blockId.Value = id;
            // Value(string) binds null, empty or whitespace-only text as SQL NULL.
            blockMember.Value = Value(source);
            // Any state other than Empty or Configured is stored as "absent".
            blockState.Value = state switch
            {
                PermitBlockState.Empty => "empty",
                PermitBlockState.Configured => "configured",
                _ => "absent",
            };
            blocks.ExecuteNonQuery();
            blockRows++;
            scope.Value = scopeName;
            scopeId.Value = id;
            member.Value = Value(source);
            foreach (PermitRule rule in items)
            {
                tag.Value = rule.Tag;
                scheme.Value = Value(rule.SchemeId);
                schemeName.Value = Value(rule.SchemeName);
                decision.Value = Value(rule.DecisionDate);
                paramInt.Value = Value(rule.ParamInt);
                paramCash.Value = Value(rule.ParamCash);
                currency.Value = Value(rule.ParamCurrency);
                // The pound amount is computed only when ParamCash has a value. A rule without
                // cash therefore stores NULL in both the cash and the converted column.
                gbp.Value = Value(rule.ParamCash is { } amount ? CurrencyCodes.ToPounds(amount, rule.ParamCurrency, currencies) : null);
                cost.Value = Value(rule.CostCash);
                // The flag is stored as the integer 1 or 0.
                staff.Value = rule.IsStaffRule ? 1 : 0;
                command.ExecuteNonQuery();
                ruleRows++;
            }
        }

        foreach (NationCompetitionRules nationRules in rules.Nations)
        {
            // Nations are skipped only when Gender is exactly "women". A null gender still passes,
            // because null is not "women".
            if (nationRules.Gender is not "women")
            {
                // Nation blocks are written whatever their state, so "empty" and "absent" rows can
                // appear here.
                Scope("nation", nationRules.NationId, nationRules.Member, nationRules.PermitState, nationRules.PermitRules);
            }
        }
        foreach (CompetitionBinding binding in rules.Competitions)
        {
            // Competitions are written only when configured, so every competition block row
            // carries the state "configured".
            if (binding.PermitState == PermitBlockState.Configured)
            {
                Scope("competition", binding.CompetitionId, null, binding.PermitState, binding.PermitRules);
            }
        }

        using (SqliteCommand currencyCommand = connection.CreateCommand())
        {
            currencyCommand.Transaction = transaction;
            currencyCommand.CommandText = """
                INSERT OR REPLACE INTO currencies (CurrencyUid, Name, Unit, Symbol, RatePerGbp)
                VALUES ($uid, $name, $unit, $symbol, $rate);
                """;
            SqliteParameter uid = Parameter(currencyCommand, "$uid"), name = Parameter(currencyCommand, "$name"),
                unit = Parameter(currencyCommand, "$unit"), symbol = Parameter(currencyCommand, "$symbol"),
                rate = Parameter(currencyCommand, "$rate");
            // Rows come from the dictionary values. The reported currency count is
            // currencies.Count, not the number of rows executed.
            foreach (Currency entry in currencies.Values)
            {
                uid.Value = entry.Uid;
                name.Value = entry.Name;
                unit.Value = entry.Unit;
                symbol.Value = entry.Symbol;
                rate.Value = entry.RatePerGbp;
                currencyCommand.ExecuteNonQuery();
            }
        }
        using (SqliteCommand codeCommand = connection.CreateCommand())
        {
            codeCommand.Transaction = transaction;
            codeCommand.CommandText = """
                INSERT OR REPLACE INTO currency_codes (Code, CurrencyUid, Name, RatePerGbp, Evidence)
                VALUES ($code, $uid, $name, $rate, $evidence);
                """;
            SqliteParameter code = Parameter(codeCommand, "$code"), uid = Parameter(codeCommand, "$uid"),
                name = Parameter(codeCommand, "$name"), rate = Parameter(codeCommand, "$rate"),
                evidence = Parameter(codeCommand, "$evidence");
            foreach (CurrencyCodes.Mapping mapping in CurrencyCodes.All)
            {
                // This is a linear, case-sensitive ordinal search for each mapping, and the first
                // currency with that name wins. When nothing matches, the code row is still
                // written, with NULL for uid and rate.
                Currency? match = currencies.Values.FirstOrDefault(c => string.Equals(c.Name, mapping.CurrencyName, StringComparison.Ordinal));
                code.Value = mapping.Code;
                uid.Value = match is null ? DBNull.Value : match.Uid;
                name.Value = mapping.CurrencyName;
                rate.Value = match is null ? DBNull.Value : match.RatePerGbp;
                evidence.Value = mapping.Evidence;
                codeCommand.ExecuteNonQuery();
            }
        }
        long rankingRows = 0;
        // An empty dictionary skips both ToPositions and the update, leaving rankingRows at 0.
        if (rankingPoints.Count > 0)
        {
            IReadOnlyDictionary<int, int> positions = WorldRankings.ToPositions(rankingPoints);
            using SqliteCommand rankingCommand = connection.CreateCommand();
            rankingCommand.Transaction = transaction;
            rankingCommand.CommandText = """
                UPDATE nations SET RankingPoints = $points, WorldRank = $rank WHERE Id = $id;
                """;
            SqliteParameter nation = Parameter(rankingCommand, "$id"),
                points = Parameter(rankingCommand, "$points"), rank = Parameter(rankingCommand, "$rank");
            foreach ((int id, double value) in rankingPoints)
            {
                nation.Value = id;
                points.Value = value;
                // The rank is looked up by the same nation id as the points.
                rank.Value = positions[id];
                // ExecuteNonQuery returns the number of rows changed, so an id with no nation row
                // adds 0. rankingRows therefore counts matched nations, not dictionary entries.
                rankingRows += rankingCommand.ExecuteNonQuery();
            }
        }

        // Committing last makes the permit, currency and ranking writes land together or not at
        // all.
        transaction.Commit();
        // Rules and blocks come from the insert loops, and rankings from the update row counts.
        return new PermitReferenceCounts(ruleRows, blockRows, currencies.Count, rankingRows);
    }

    /// <summary>
    /// Creates a named parameter and attaches it to the command, so callers can hold the parameter
    /// and just reassign its Value per row.
    /// </summary>
    private static SqliteParameter Parameter(SqliteCommand command, string name)
    {
        SqliteParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        command.Parameters.Add(parameter);
        return parameter;
    }
    /// <summary>
    /// These overloads turn a missing value into DBNull.Value, so an absent field is bound as SQL
    /// NULL.
    /// </summary>
    private static object Value(int? value) => value ?? (object)DBNull.Value;
    private static object Value(long? value) => value ?? (object)DBNull.Value;
    private static object Value(double? value) => value ?? (object)DBNull.Value;
    /// <summary>
    /// Unlike the numeric overloads, this one also treats empty and whitespace-only strings as
    /// missing.
    /// </summary>
    private static object Value(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value!;
}
