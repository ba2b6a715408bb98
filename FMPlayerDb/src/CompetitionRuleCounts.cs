using FMDatabase;
using Microsoft.Data.Sqlite;

namespace FMPlayerDb;

/// <summary>
/// How many of each kind of rule the rule extraction produced.
/// </summary>
public readonly record struct CompetitionRuleCounts(long FixtureRules, long SquadRules, long MaxPlayerRules, long Bindings);
