/*
 * Holds one player's calibrated comparison values and turns them into column writers for a DuckDB
 * row. The constructor sizes each per-group array from the group count it is given, the role-fit
 * array from the role list, and the skill array as one per-group array per skill. A static
 * dictionary, built once, maps every known column name to a reader that picks the matching
 * property or array slot. Writers looks up each requested column there and wraps its reader in an
 * action that sets the value into a writer slot.
 */
using FMPlayerDb;
using IxreVia.Contracts;

namespace FMScoring;

/// <summary>
/// One player's population-derived comparison columns, as <see cref="PopulationCalibrationPass"/> works them
/// out: per-group arrays in <see cref="RolePlaybook.Groups"/> order, the role fits in
/// <see cref="MatchEngineRoleFitColumns.Roles"/> order, the skill percentiles by skill then group, and the
/// overall figures at the best familiar position. Null is unknown and is written as NULL.
/// </summary>
public sealed class CalibratedRow
{
  /// <summary>
  /// The groups count sets the length of every per-group array. The readers index those arrays by
  /// position in RolePlaybook.Groups, so a count smaller than that list makes those readers fail
  /// with an index error.
  /// </summary>
  public CalibratedRow(long uniqueId, int groups)
  {
    UniqueId = uniqueId;
    Efficiency = new int?[groups];
    EffectiveCa = new int?[groups];
    EffectiveCaNow = new int?[groups];
    CaDelta = new int?[groups];
    MarketSurplusAt = new int?[groups];
    AbilityPercentile = new double?[groups];
    EfficiencyPercentile = new double?[groups];
    MarketSurplusPercentileAt = new double?[groups];
    ScoreFit = new int?[groups];
    ScorePercentile = new double?[groups];
    ScoreFitPercentile = new double?[groups];
    RoleFit = new double?[MatchEngineRoleFitColumns.Roles.Count];
    SkillSurplusPercentile = MatchEngineSkillScoreColumns.Skills.Select(_ => new double?[groups]).ToArray();
  }

  public long UniqueId { get; }

  public int?[] Efficiency { get; }
  public int?[] EffectiveCa { get; }
  public int?[] EffectiveCaNow { get; }
  public int?[] CaDelta { get; }
  public int?[] MarketSurplusAt { get; }
  public double?[] AbilityPercentile { get; }
  public double?[] EfficiencyPercentile { get; }
  public double?[] MarketSurplusPercentileAt { get; }
  public int?[] ScoreFit { get; }
  public double?[] ScorePercentile { get; }
  public double?[] ScoreFitPercentile { get; }

  /// <summary>Indexed like <see cref="MatchEngineRoleFitColumns.Roles"/>.</summary>
  public double?[] RoleFit { get; }

  /// <summary>Indexed by skill (<see cref="MatchEngineSkillScoreColumns.Skills"/>), then group.</summary>
  public double?[][] SkillSurplusPercentile { get; }

  public int? OverallEfficiency { get; set; }
  public int? OverallEffectiveCa { get; set; }
  public double? OverallAbilityPercentile { get; set; }
  public double? OverallEfficiencyPercentile { get; set; }
  public int? CaEfficiencyDelta { get; set; }
  public int? WastedCa { get; set; }
  public int? BonusCa { get; set; }
  public int? MarketSurplus { get; set; }
  public double? MarketSurplusPercentile { get; set; }

  /// <summary>
  /// One writer per column, in the order given: each puts this row's value for its column into the slot
  /// it is called with. A column this row does not hold throws here, once, rather than writing nothing.
  /// </summary>
  public static Action<CalibratedRow, DuckRowWriter, int>[] Writers(IReadOnlyList<string> columns) =>
    columns.Select(Reader).Select(read => (Action<CalibratedRow, DuckRowWriter, int>)((row, writer, slot) => writer.Set(slot, read(row)))).ToArray();

  /// <summary>
  /// Built once when the type is first used. After that it is only read, by Reader.
  /// </summary>
  private static readonly Dictionary<string, Func<CalibratedRow, object?>> Readers = BuildReaders();

  /// <summary>
  /// A lookup miss throws while Writers maps the column list, before any row is written. An unknown
  /// column is never silently skipped.
  /// </summary>
  private static Func<CalibratedRow, object?> Reader(string column) =>
    Readers.TryGetValue(column, out var read)
      ? read
      : throw new InvalidOperationException($"{nameof(CalibratedRow)} holds no value for column {column}.");

  private static Dictionary<string, Func<CalibratedRow, object?>> BuildReaders()
  {
    // Ordinal comparison, so a requested column must match the stored name exactly, case included.
    var readers = new Dictionary<string, Func<CalibratedRow, object?>>(StringComparer.Ordinal)
    {
      [MatchEngineScoreColumns.OverallEfficiency] = row => row.OverallEfficiency,
      [MatchEngineScoreColumns.OverallEffectiveCa] = row => row.OverallEffectiveCa,
      [MatchEngineScoreColumns.CaEfficiencyDelta] = row => row.CaEfficiencyDelta,
      [MatchEngineScoreColumns.WastedCa] = row => row.WastedCa,
      [MatchEngineScoreColumns.BonusCa] = row => row.BonusCa,
      [MatchEngineScoreColumns.MarketSurplus] = row => row.MarketSurplus,
      [MatchEngineScoreColumns.MarketSurplusPercentile] = row => row.MarketSurplusPercentile,
      [MatchEngineScoreColumns.OverallAbilityPercentile] = row => row.OverallAbilityPercentile,
      [MatchEngineScoreColumns.OverallEfficiencyPercentile] = row => row.OverallEfficiencyPercentile,
    };

    // Each group adds eleven per-group columns plus one surplus-percentile column per skill, all
    // keyed by that group's key.
    var groups = RolePlaybook.Groups;
    for (var g = 0; g < groups.Count; g++)
    {
      // The copy gives each lambda its own index. Capturing g itself would leave every reader
      // using the loop's final value, groups.Count, which is past the end of each array.
      var at = g;
      var key = groups[g].Key;
      // Indexer assignment, not Add: if two column names come out equal, the later reader replaces
      // the earlier one instead of throwing.
      readers[MatchEngineScoreColumns.Efficiency(key)] = row => row.Efficiency[at];
      readers[MatchEngineScoreColumns.EffectiveCa(key)] = row => row.EffectiveCa[at];
      readers[MatchEngineScoreColumns.EffectiveCaNow(key)] = row => row.EffectiveCaNow[at];
      readers[MatchEngineScoreColumns.CaDelta(key)] = row => row.CaDelta[at];
      readers[MatchEngineScoreColumns.MarketSurplusAt(key)] = row => row.MarketSurplusAt[at];
      readers[MatchEngineScoreColumns.AbilityPercentile(key)] = row => row.AbilityPercentile[at];
      readers[MatchEngineScoreColumns.EfficiencyPercentile(key)] = row => row.EfficiencyPercentile[at];
      readers[MatchEngineScoreColumns.MarketSurplusPercentileAt(key)] = row => row.MarketSurplusPercentileAt[at];
      readers[PlayerScoreColumns.ScoreFit(key)] = row => row.ScoreFit[at];
      readers[PlayerScoreColumns.ScorePercentile(key)] = row => row.ScorePercentile[at];
      readers[PlayerScoreColumns.ScoreFitPercentile(key)] = row => row.ScoreFitPercentile[at];

      var skills = MatchEngineSkillScoreColumns.Skills;
      for (var s = 0; s < skills.Count; s++)
      {
        // Copied for the same reason as at, so each reader keeps its own skill index.
        var skill = s;
        // Skill comes first, then group. For example, the second skill in the third group reads
        // SkillSurplusPercentile[1][2].
        readers[MatchEngineSkillScoreColumns.SurplusPercentile(skills[s], key)] = row => row.SkillSurplusPercentile[skill][at];
      }
    }

    var roles = MatchEngineRoleFitColumns.Roles;
    for (var r = 0; r < roles.Count; r++)
    {
      // Copied so each reader keeps its own role index rather than the loop's final value.
      var role = r;
      // Role columns are keyed by each role's own Column name, not built from a group key. Their
      // index follows MatchEngineRoleFitColumns.Roles, the same list that sizes RoleFit.
      readers[roles[r].Column] = row => row.RoleFit[role];
    }

    return readers;
  }
}
