/*
 * Persists a competition rule set into four SQLite tables inside one transaction and reports how
 * many rows went to each. Write runs four sections in a fixed order: nation fixture rules, then
 * squad-selection rules for nations and then competitions, then nation max-player rules, then one
 * fixture-rules-index row per competition. Each section reuses one command whose parameter objects
 * are created once and rebound for every row. The private Value overloads turn absent numbers and
 * blank strings into database NULL. Counts are kept in locals and returned only after Commit, so
 * an exception disposes the transaction uncommitted and it rolls back.
 */
using FMDatabase.EllaDex;
using Microsoft.Data.Sqlite;
using System.Data.Common;

namespace FMPlayerDb;

/// <summary>Writes the competition-decode rule model to its dedicated tables.</summary>
public static class CompetitionRuleWriter
{
    /// <summary>
    /// Holds the squad-rule count for the local function WriteRules. WriteRules captures this local
    /// and increments it in place, so the total is still readable after both loops that call it.
    /// </summary>
    private struct Accumulator { public long squadRules; }

    /// <summary>Writes <paramref name="rules"/> in one transaction.</summary>
    public static CompetitionRuleCounts Write(SqliteConnection connection, CompetitionRuleSet rules)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(rules);
        // Every command below sets Transaction explicitly, because Microsoft.Data.Sqlite rejects
        // commands on a connection that has a pending transaction unless they are enlisted in it.
        using var transaction = connection.BeginTransaction();
        Accumulator accumulator = new();
        long fixtureRules = 0, maxPlayerRules = 0, bindings = 0;

        // Fixture rules per nation.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // With INSERT OR REPLACE, a row that collides on a uniqueness constraint replaces the
            // stored one instead of failing the whole transaction.
            command.CommandText = """
                INSERT OR REPLACE INTO nation_fixture_rules
                    (NationId, Game, Idx, Name, HighestLevel, LowestLevel)
                VALUES ($nation, $game, $idx, $name, $highest, $lowest);
                """;
            var nation = Parameter(command, "$nation");
            var game = Parameter(command, "$game");
            var idx = Parameter(command, "$idx");
            var name = Parameter(command, "$name");
            var highest = Parameter(command, "$highest");
            var lowest = Parameter(command, "$lowest");
            foreach (var block in rules.Nations)
            {
                nation.Value = block.NationId;
                // A null Gender is stored here as an empty string. The other sections pass gender
                // through Value, which stores NULL instead.
                game.Value = block.Gender ?? "";
                foreach (var entry in block.FixtureRules)
                {
                    idx.Value = entry.Index;
                    // Name and both level values go through Value, so blank names and absent
                    // levels become NULL.
                    name.Value = Value(entry.Name);
                    highest.Value = Value(entry.HighestLevel);
                    lowest.Value = Value(entry.LowestLevel);
                    command.ExecuteNonQuery();
                    fixtureRules++;
                }
            }
        }

        // Squad-selection rules: one row per rule per scope.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO squad_selection_rules
                    (Scope, ScopeId, Game, SourceMember, RuleGroup, Path, FixtureRuleIdx, SqslType, SqslName,
                     ScopeFamily, CompareType, Value, Cash, Currency, StartYear, EndYear, GameType,
                     ScopeTeam, ScopeRelegatedFrom, ScopeExceptRelegatedFrom, ScopeTeamsBasedInNation,
                     ScopeDivision)
                VALUES ($scope, $scopeId, $game, $member, $group, $path, $fxri, $type, $typeName,
                        $family, $compare, $value, $cash, $currency, $startYear, $endYear, $gameType,
                        $team, $relegated, $exceptRelegated, $basedIn, $division);
                """;
            var scope = Parameter(command, "$scope");
            var scopeId = Parameter(command, "$scopeId");
            var game = Parameter(command, "$game");
            var member = Parameter(command, "$member");
            var group = Parameter(command, "$group");
            var path = Parameter(command, "$path");
            var fixtureIndex = Parameter(command, "$fxri");
            var type = Parameter(command, "$type");
            var typeName = Parameter(command, "$typeName");
            var family = Parameter(command, "$family");
            var compare = Parameter(command, "$compare");
            var value = Parameter(command, "$value");
            var cash = Parameter(command, "$cash");
            var currency = Parameter(command, "$currency");
            var startYear = Parameter(command, "$startYear");
            var endYear = Parameter(command, "$endYear");
            var gameType = Parameter(command, "$gameType");
            var team = Parameter(command, "$team");
            var relegated = Parameter(command, "$relegated");
            var exceptRelegated = Parameter(command, "$exceptRelegated");
            var basedIn = Parameter(command, "$basedIn");
            var division = Parameter(command, "$division");

            // Binds the four scope columns once per call, then binds the remaining rule columns
            // and executes once per rule. No value from an earlier call survives, because every
            // column is reassigned on each call or each iteration.
            void WriteRules(string scopeName, long id, string? gender, string? source, IReadOnlyList<SquadSelectionRule> items)
            {
                scope.Value = scopeName;
                scopeId.Value = id;
                game.Value = Value(gender);
                member.Value = Value(source);
                foreach (var rule in items)
                {
                    group.Value = Value(rule.RuleGroup);
                    path.Value = Value(rule.Path);
                    fixtureIndex.Value = Value(rule.FixtureRuleIndex);
                    type.Value = rule.TypeId;
                    // When Type is null, both SqslName and ScopeFamily become NULL. Otherwise
                    // ScopeFamily stores the text of Type.Scope.ToString().
                    typeName.Value = Value(rule.Type?.Identifier);
                    family.Value = Value(rule.Type?.Scope.ToString());
                    // TypeId and CompareType are bound without Value, so these columns never
                    // receive NULL from this code.
                    compare.Value = rule.CompareType;
                    value.Value = Value(rule.Value);
                    cash.Value = Value(rule.Cash);
                    currency.Value = Value(rule.Currency);
                    startYear.Value = Value(rule.StartYear);
                    endYear.Value = Value(rule.EndYear);
                    gameType.Value = Value(rule.GameType);
                    team.Value = Value(rule.SpecifiedTeam);
                    relegated.Value = Value(rule.RelegatedFrom);
                    exceptRelegated.Value = Value(rule.ExceptRelegatedFrom);
                    basedIn.Value = Value(rule.TeamsBasedInNation);
                    division.Value = Value(rule.Division);
                    command.ExecuteNonQuery();
                    accumulator.squadRules++;
                }
            }

            foreach (var nation in rules.Nations)
            {
                WriteRules("nation", nation.NationId, nation.Gender, nation.Member, nation.SquadRules);
            }

            foreach (var binding in rules.Competitions)
            {
                // Competitions without squad rules are skipped. Nation blocks are written even
                // when their list is empty, but an empty list inserts nothing.
                if (binding.SquadRules.Count > 0)
                {
                    // Competition-scope rows have no source member, so SourceMember is stored as
                    // NULL.
                    WriteRules("competition", binding.CompetitionId, binding.Gender,
                               source: null, binding.SquadRules);
                }
            }
        }

        // Max-player rules.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO max_player_rules
                    (Scope, ScopeId, Game, SourceMember, MxprType, MxprName, CompetitionId, TeamId, Value,
                     StartYear, EndYear)
                VALUES ($scope, $scopeId, $game, $member, $type, $typeName, $competition, $team, $value,
                        $startYear, $endYear);
                """;
            var scope = Parameter(command, "$scope");
            var scopeId = Parameter(command, "$scopeId");
            var game = Parameter(command, "$game");
            var member = Parameter(command, "$member");
            var type = Parameter(command, "$type");
            var typeName = Parameter(command, "$typeName");
            var competition = Parameter(command, "$competition");
            var team = Parameter(command, "$team");
            var value = Parameter(command, "$value");
            var startYear = Parameter(command, "$startYear");
            var endYear = Parameter(command, "$endYear");
            foreach (var nation in rules.Nations)
            {
                scope.Value = "nation";
                scopeId.Value = nation.NationId;
                game.Value = Value(nation.Gender);
                // Member is bound without Value here, unlike the squad section. An empty or
                // whitespace member is therefore stored as that text instead of NULL.
                member.Value = nation.Member;
                foreach (var rule in nation.MaxPlayerRules)
                {
                    type.Value = rule.TypeId;
                    typeName.Value = Value(rule.Identifier);
                    competition.Value = Value(rule.CompetitionId);
                    team.Value = Value(rule.TeamId);
                    // The limit itself is bound directly. Only the competition, team, name and
                    // year columns can be NULL.
                    value.Value = rule.Value;
                    startYear.Value = Value(rule.StartYear);
                    endYear.Value = Value(rule.EndYear);
                    command.ExecuteNonQuery();
                    maxPlayerRules++;
                }
            }
        }

        // Competition-level fixture-rules-index overrides. One row per competition: the index its
        // bindings author, or NULL when bindings disagree, so the conflict is recorded instead of
        // letting iteration order pick a value.
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // NationId is looked up from the competitions table using the same $competition value.
            // If no matching competition row exists, the subquery yields NULL.
            command.CommandText = """
                INSERT OR REPLACE INTO competition_fixture_rules
                    (CompetitionId, NationId, Game, FixtureRulesIndex)
                VALUES ($competition,
                        (SELECT NationId FROM competitions WHERE Id = $competition),
                        $game, $index);
                """;
            var competition = Parameter(command, "$competition");
            var game = Parameter(command, "$game");
            var index = Parameter(command, "$index");
            // competition id -> (authored FixtureRulesIndex, gender, index-contradicted across bindings).
            var resolved = new Dictionary<int, (int? Index, string? Gender, bool Contradicted)>();
            foreach (var binding in rules.Competitions)
            {
                // The first binding seen for a competition seeds its entry with that binding's
                // index and gender, marked as not contradicted.
                if (!resolved.TryGetValue(binding.CompetitionId, out var current))
                {
                    resolved[binding.CompetitionId] = (binding.FixtureRulesIndex, binding.Gender, false);
                }
                else if (!current.Contradicted && current.Index != binding.FixtureRulesIndex)
                {
                    // A differing index clears the stored index and sets Contradicted, and later
                    // bindings are then ignored. Example: indexes 3, 3, 5 give (3), (3), then
                    // (null, contradicted). Indexes null then 2 also count as a contradiction.
                    // Gender only changes here, where the first non-null gender is kept.
                    resolved[binding.CompetitionId] =
                        (null, current.Gender ?? binding.Gender, true);
                }
            }
            foreach (var (competitionId, (rulesIndex, gender, contradicted)) in resolved)
            {
                // A competition whose bindings all agree on a null index produces no row. A
                // contradicted competition writes a row with a NULL index.
                if (rulesIndex is null && !contradicted)
                {
                    continue;
                }
                competition.Value = competitionId;
                game.Value = Value(gender);
                index.Value = Value(rulesIndex);
                command.ExecuteNonQuery();
                bindings++;
            }
        }

        // Commit runs only after all four sections have succeeded, so the returned counts always
        // describe committed rows.
        transaction.Commit();
        return new CompetitionRuleCounts(fixtureRules, accumulator.squadRules, maxPlayerRules, bindings);
    }

    /// <summary>
    /// Creates a named parameter, attaches it to the command and returns it, so callers can set
    /// Value per row. No type is set, so the provider infers one from each assigned value.
    /// </summary>
    private static SqliteParameter Parameter(SqliteCommand command, string name)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        command.Parameters.Add(parameter);
        return parameter;
    }

    /// <summary>
    /// Maps a missing integer to DBNull and boxes a present one.
    /// </summary>
    private static object Value(int? value) => value.HasValue ? value.Value : DBNull.Value;

    /// <summary>
    /// Maps a missing long to DBNull and boxes a present one.
    /// </summary>
    private static object Value(long? value) => value.HasValue ? value.Value : DBNull.Value;

    /// <summary>
    /// Null, empty and whitespace-only strings become DBNull. Any other string is stored as given,
    /// untrimmed.
    /// </summary>
    private static object Value(string? value) => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value;
}
