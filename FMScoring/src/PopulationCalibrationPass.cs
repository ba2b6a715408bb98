/*
 * Recomputes a family of comparison columns for every scored player in a DuckDB player database,
 * using populations built from those same players. RunAsync copies the players into a working
 * table and builds one set of populations per position group. It builds them itself, or takes them
 * from a shared ProjectionCalibration. It then pages through the scored rows in UniqueId order,
 * calibrates each page in parallel and writes the rows in order through a DuckRowWriter. The
 * projection table is calibrated against the same populations when its columns are present. When
 * the pass runs on its own, it clears stale values and drops the filter tables first, rebuilds the
 * filter tables afterwards, and finally records the model identities and population summaries in
 * the meta table.
 */
using System.Diagnostics;
using DuckDB.NET.Data;
using IxreVia.Contracts;
using FMPlayerDb;
using FMTools;
using FMTools.MatchEngine;

namespace FMScoring;

/// <summary>
/// Calibrates the match-engine comparisons. Reads the scored population, builds
/// one population per position group for the match-engine scores, the role
/// scores, the market and the role fit, then writes the comparison family to
/// every scored player: efficiency, effective CA and CA delta, market surplus,
/// role fit and the percentiles - at every group and at the best familiar
/// position, for the projected scores as well.
/// </summary>
/// <remarks>
/// Nothing here is read from Football Manager; every column it writes is
/// recomputed from the scored population.
/// </remarks>
public sealed class PopulationCalibrationPass
{
  /// <summary>The column families this pass writes.</summary>
  private static readonly string[] Written = MatchEngineScoreColumns.PopulationDerived
    .Concat(PlayerScoreColumns.PopulationDerived)
    .Concat(MatchEngineSkillScoreColumns.PopulationDerived)
    .Concat(MatchEngineRoleFitColumns.PopulationDerived)
    .Select(column => column.Name)
    .ToArray();

  /// <summary>
  /// The same columns, as the projection names them.
  /// </summary>
  private static readonly string[] ProjectionWritten = Written.Select(IxreVia.Contracts.PlayerProjectionColumns.Max).ToArray();

  /// <summary>
  /// Prepared once, one per written column.
  /// </summary>
  private static readonly Action<CalibratedRow, DuckRowWriter, int>[] Writers = CalibratedRow.Writers(Written);

  /// <summary>
  /// Rows per keyset page in both write loops, and the spacing of progress reports while the
  /// populations are gathered. A page therefore holds at most this many pending jobs, each with its
  /// own cloned score and attribute arrays.
  /// </summary>
  private const int PageSize = 20_000;

  /// <summary>
  /// A scored row is one the match engine or the role scores scored, spelled
  /// once per column family.
  /// </summary>
  private const string Scorable = $"(MeAbilityRaw IS NOT NULL OR BestPositionScore IS NOT NULL)";
  /// <summary>
  /// The same test as Scorable, spelled with the projection's names for the two columns, so
  /// projected rows qualify on their own projected scores.
  /// </summary>
  private static readonly string ProjectionScorable =
    $"({IxreVia.Contracts.PlayerProjectionColumns.Max("MeAbilityRaw")} IS NOT NULL OR {IxreVia.Contracts.PlayerProjectionColumns.Max("BestPositionScore")} IS NOT NULL)";

  /// <summary>Whether the pass shares its run's write turn, or turns one itself.</summary>
  public bool PartOfRun { get; init; }

  /// <summary>
  /// The turn this pass's own writes belong to, when the run is batched.
  /// </summary>
  internal WriteTurn Turn { get; init; }

  /// <summary>
  /// The run's projection calibration, when there is such a run: it shares its
  /// models with this pass and has calibrated the projected scores itself.
  /// </summary>
  internal ProjectionCalibration Projection { get; init; }

  /// <summary>
  /// Builds the populations and writes the comparison columns to every scored
  /// player.
  /// </summary>
  /// <param name="databasePath">The DuckDB player database.</param>
  /// <param name="progress">Optional progress.</param>
  /// <param name="cancellationToken">Cancels the pass.</param>
  /// <returns>The counts calibrated and the populations' summaries.</returns>
  public async Task<PercentileResult> RunAsync(
    string databasePath,
    IProgress<PercentileProgress>? progress = null,
    CancellationToken cancellationToken = default)
  {
    // The check runs before any connection is opened, so a missing file fails with the path in the
    // exception.
    if (!File.Exists(databasePath))
    {
      throw new FileNotFoundException($"No player database at {databasePath}.", databasePath);
    }

    // Times the whole pass; the elapsed time is read only at the return, so it includes the filter
    // rebuild and the meta write.
    var overall = Stopwatch.StartNew();
    // One connection serves the whole pass and is disposed at the return; every step below runs on
    // it, one after another.
    using var connection = DuckBuild.Open(databasePath);
    // Schema preparation is reported with zero counts because no total has been counted yet.
    progress?.Report(new PercentileProgress("Preparing the match-engine columns", 0, 0));
    // The score columns must exist before anything reads or writes them, including ClearStale,
    // which updates every column in Written.
    DuckSchema.EnsureScoreColumns(connection);
    // Inside a run (PartOfRun) this pass touches neither the filter tables nor the stale values.
    if (!PartOfRun)
    {
      // The filter tables are built from the columns this pass rewrites, so
      // they go first; then what no longer qualifies is cleared.
      DuckSchema.DropFilterTables(connection);
      ClearStale(connection);
    }

    // Snapshots the columns ReadColumns lists into a working table whose name is returned; every
    // later read in this pass uses that name rather than players.
    var players = DeferredWrites.Materialise(connection, "players", ReadColumns(), "calibration_players");

    // The total counts only rows with MeAbilityRaw. That is a subset of the Scorable rows the
    // pages read, which also admit rows that have only BestPositionScore.
    var total = DuckBuild.Count(connection, $"SELECT COUNT(*) FROM {players} WHERE {"MeAbilityRaw"} IS NOT NULL;");
    // Built once for both passes; a run shares its own.
    var models = Projection is { } run
      ? await run.ModelsAsync(() => BuildModelsAsync(connection, players, progress, total, cancellationToken))
      : await BuildModelsAsync(connection, players, progress, total, cancellationToken);
    // Only the populations are used from here on; WriteAsync builds its own key index.
    var populations = models.Populations;
    // Writes the current-score comparison columns for every Scorable row and returns how many rows
    // it wrote; that count feeds the progress reports and the meta.
    var calibrated = await WriteAsync(connection, players, PartOfRun, Turn, populations, progress, total, cancellationToken);

    // The projection's comparison columns, calibrated against the same
    // populations, when the projection's table holds them.
    var projected = Projection is { } projectionRun
      ? projectionRun.Calibrated
      : ReadProjectionColumns(connection) is var columns && CanCalibrateProjection(columns)
        ? await WriteProjectionAsync(connection, players, populations, columns, progress, cancellationToken)
        : 0;

    // The rebuild follows both the players' write and the projection's write, and each rebuilt
    // step is reported with the calibrated count.
    if (!PartOfRun)
    {
      progress?.Report(new PercentileProgress("Rebuilding the filter tables", calibrated, total));
      DuckSchema.RebuildFilterTables(connection, step =>
        progress?.Report(new PercentileProgress("Rebuilding " + step, calibrated, total)));
    }

    // One summary per group, in RolePlaybook.Groups order. It pairs the group key with the
    // match-engine and role-score population counts, their fallback and ability-curve flags, the
    // role-fit count and scored roles (zero where the group has no role-fit population), and the
    // curve's source and count.
    var summaries = RolePlaybook.Groups
      .Select((group, g) => new PositionPopulationSummary(
        group.Key, populations.MatchEngine[g].Count, populations.MatchEngine[g].IsFallback, populations.MatchEngine[g].HasAbilityCurve,
        populations.Suitability[g].Count, populations.Suitability[g].IsFallback, populations.Suitability[g].HasAbilityCurve,
        populations.RoleFit[g]?.Count ?? 0, populations.RoleFit[g]?.ScoredRoles ?? 0,
        populations.MatchEngine[g].CurveSource, populations.MatchEngine[g].CurveCount))
      .ToArray();

    // The match-engine and role-fit model identities both depend on the game edition read from
    // this meta table before the write. RoleFitPopulations lists only the groups IsScoredPosition
    // accepts: a group keyed K with 1234 members and 3 scored roles reads "K 1,234 (3 roles)".
    DuckBuild.WriteMeta(connection, new Dictionary<string, string>
    {
      ["MatchEngineCalibratedUtc"] = DateTime.UtcNow.ToString("O"),
      ["MatchEngineCalibratedCount"] = calibrated.ToString(),
      ["MatchEngineCalibratedProjectionCount"] = projected.ToString(),
      ["MatchEngineModel"] = MatchEnginePlaybook.IdentityFor(PlayerProjectionPass.GameEditionOf(DuckBuild.ReadMeta(connection))).Id,
      ["MatchEngineSkillModel"] = MatchEngineSkillPlaybook.Identity.Id,
      ["MatchEngineRoleFitModel"] = RoleFitDemand.ForEdition(PlayerProjectionPass.GameEditionOf(DuckBuild.ReadMeta(connection))).Identity.Id,
      ["RoleFitPopulations"] = string.Join(", ", summaries
        .Where(s => MatchEngineRoleFitColumns.IsScoredPosition(s.PositionKey))
        .Select(s => $"{s.PositionKey} {s.RoleFitCount:N0} ({s.RoleFitScoredRoles} roles)")),
      ["MatchEnginePopulations"] = string.Join(", ", summaries.Select(s =>
        $"{s.PositionKey} {s.Count:N0}" + (s.IsFallback ? " (fallback)" : "")
        + (s.HasAbilityCurve ? "" : " (no CA curve)"))),
      ["MatchEngineCurvePopulations"] = string.Join(", ", summaries.Select(s =>
        $"{s.PositionKey} {s.CurveSource.ToString().ToLowerInvariant()} {s.CurveCount:N0}")),
      ["SuitabilityPopulations"] = string.Join(", ", summaries.Select(s =>
        $"{s.PositionKey} {s.SuitabilityCount:N0}"
        + (s.SuitabilityIsFallback ? " (fallback)" : "")
        + (s.SuitabilityHasAbilityCurve ? "" : " (no CA curve)"))),
      ["Layer6"] =
        "match-engine efficiency, effective CA (fully familiar and today), vs CA, market surplus and percentiles per position, per-position skill percentiles, role-score fit and percentiles, and match-engine role fit, for the current and the projected scores alike, calculated by FM26Tools from the scored population - not read from FM",
    });
    // Carries both written counts, the summaries and the elapsed time back to the caller.
    return new PercentileResult(databasePath, calibrated, projected, summaries, overall.Elapsed);
  }

  /// <summary>
  /// Builds every comparison group's populations, once, with the index of each
  /// group's key.
  /// </summary>
  internal static async Task<Models> BuildModelsAsync(
    DuckDBConnection connection,
    string players,
    IProgress<PercentileProgress>? progress,
    long total,
    CancellationToken cancellationToken)
  {
    // Progress starts at zero against the match-engine total, so a caller sees the phase begin
    // before the first row.
    progress?.Report(new PercentileProgress("Building the comparison populations", 0, total));
    var populations = await BuildPopulationsAsync(connection, players, progress, total, cancellationToken);
    // Maps each group key to its position in RolePlaybook.Groups using ordinal comparison, so a
    // lookup key must match its case exactly; ToDictionary throws if two groups share a key.
    var keyIndex = RolePlaybook.Groups
      .Select((group, g) => (group, g))
      .ToDictionary(pair => pair.group.Key, pair => pair.g, StringComparer.Ordinal);
    return new Models(populations, keyIndex);
  }

  /// <summary>
  /// The other passes' way in: materialises the players itself.
  /// </summary>
  internal static Task<Models> BuildModelsAsync(DuckDBConnection connection, CancellationToken cancellationToken)
  {
    // Uses the same working table and total as RunAsync, so callers outside this pass get
    // populations built the same way.
    var players = DeferredWrites.Materialise(connection, "players", ReadColumns(), "calibration_players");
    var total = DuckBuild.Count(
      connection,
      $"SELECT COUNT(*) FROM {players} WHERE {"MeAbilityRaw"} IS NOT NULL;");
    // No progress is reported on this path.
    return BuildModelsAsync(connection, players, progress: null, total, cancellationToken);
  }

  /// <summary>
  /// The projection's names for the columns this pass writes.
  /// </summary>
  internal static IReadOnlyList<string> ProjectionWrittenColumns => ProjectionWritten;

  /// <summary>
  /// Lets another pass write CalibratedRow values with the same delegates, each indexed in Written
  /// order.
  /// </summary>
  internal static IReadOnlyList<Action<CalibratedRow, DuckRowWriter, int>> CalibratedWriters => Writers;

  /// <summary>
  /// Calibrates one projected player against shared models. Potential ability takes the place of
  /// ability in the efficiency, effective-CA delta and role-fit comparisons, while currentAbility
  /// is the ability the market surplus uses.
  /// </summary>
  internal static CalibratedRow CalibrateProjected(
    Models models, long uniqueId, int potentialAbility, string? bestKey,
    int?[] raw, int?[] adjusted, int?[] role, int reputation, int age,
    int currentAbility, ProjectedMarket projectedMarket,
    int[] attributes) =>
    Calibrate(models.Populations, models.KeyIndex, uniqueId, potentialAbility, bestKey, raw, adjusted, role, reputation, age,
      currentAbility, projectedMarket, attributes);

  /// <summary>
  /// The projected market is built on the same market baselines as the current players, so
  /// projected surpluses are measured against baselines from today's population.
  /// </summary>
  internal static ProjectedMarket BuildProjectedMarket(Models models, IEnumerable<ProjectedMarket.Player> players) =>
    ProjectedMarket.Build(models.Populations.Market, players);

  /// <summary>
  /// Whether the projection's table holds the columns this pass writes and
  /// the ones it reads.
  /// </summary>
  internal static bool CanCalibrateProjection(IReadOnlySet<string> present) =>
    present.Count > 0 &&
    ProjectionWritten.All(present.Contains) &&
    present.Contains("ToAbility") && present.Contains(IxreVia.Contracts.PlayerProjectionColumns.Max("MeBestFamiliarPositionKey"));

  /// <summary>
  /// Streams every Scorable player once and sorts his scores into per-group lists by familiarity,
  /// then builds each group's match-engine, role-score, market and role-fit populations from those
  /// lists.
  /// </summary>
  private static async Task<Populations> BuildPopulationsAsync(
    DuckDBConnection connection, string players, IProgress<PercentileProgress>? progress, long total, CancellationToken cancellationToken)
  {
    var groups = RolePlaybook.Groups;
    // For each group: members holds experienced players, everyone holds every player scored there,
    // and naturals holds natural players. The role-score lists split the same way, while the
    // market lists keep only the experienced and natural splits, with the id, reputation and age
    // the surplus needs.
    var members = new List<(double Score, int Ability)>[groups.Count];
    var everyone = new List<(double Score, int Ability)>[groups.Count];
    var naturals = new List<(double Score, int Ability)>[groups.Count];
    var roleMembers = new List<(double Score, int Ability)>[groups.Count];
    var roleEveryone = new List<(double Score, int Ability)>[groups.Count];
    var roleNaturals = new List<(double Score, int Ability)>[groups.Count];
    var marketMembers = new List<(long Id, double Score, int Reputation, int Age, int Ability)>[groups.Count];
    var marketNaturals = new List<(long Id, double Score, int Reputation, int Age, int Ability)>[groups.Count];
    var roleFitMembers = new List<RoleFitMember>[groups.Count];

    for (var g = 0; g < groups.Count; g++)
    {
      members[g] = [];
      everyone[g] = [];
      naturals[g] = [];
      roleMembers[g] = [];
      roleEveryone[g] = [];
      roleNaturals[g] = [];
      marketMembers[g] = [];
      marketNaturals[g] = [];
      roleFitMembers[g] = [];
    }

    // Scratch buffers reused for every row; only their values go into the lists, never the arrays
    // themselves.
    var ratings = new int[RolePlaybook.PositionColumns.Length];
    var raw = new int?[groups.Count];
    var role = new int?[groups.Count];
    var attributes = new int[ScoringAttributes.Count];
    long read = 0;

    using var command = connection.CreateCommand();
    command.CommandText = GatherSelect(players);
    using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      cancellationToken.ThrowIfCancellationRequested();

      // A null ability, reputation or age becomes 0, while a null score stays null and keeps the
      // player out of that group's lists.
      var currentAbility = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
      var reputation = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
      var age = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);

      // The reader's column order follows GatherSelect exactly: ability, reputation, age, the
      // familiarity ratings, the raw scores, the role scores, the attributes, and UniqueId last.
      var column = 3;
      for (var i = 0; i < ratings.Length; i++)
      {
        ratings[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
        column++;
      }

      for (var i = 0; i < raw.Length; i++)
      {
        raw[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
        column++;
      }

      for (var i = 0; i < role.Length; i++)
      {
        role[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
        column++;
      }

      for (var i = 0; i < attributes.Length; i++)
      {
        attributes[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
        column++;
      }

      // UniqueId is read without a null check; it is the select's ordering key.
      var uniqueId = reader.GetInt64(column);

      for (var g = 0; g < groups.Count; g++)
      {
        var group = groups[g];

        // Familiarity in a group is the best rating over the group's familiarity columns. Ratings
        // of 8 and 15 give 15: experienced (at least 10) but not natural (below 20).
        var familiarity = 0;
        foreach (var c in group.FamiliarityColumns)
        {
          familiarity = Math.Max(familiarity, ratings[c]);
        }

        var experienced = familiarity >= 10;
        var natural = familiarity >= 20;

        // A null raw score keeps the player out of every match-engine and market list for the
        // group, whatever his familiarity. A natural player is also experienced, so he lands in
        // both members and naturals.
        if (raw[g] is { } rawValue)
        {
          everyone[g].Add((rawValue, currentAbility));

          if (experienced)
          {
            members[g].Add((rawValue, currentAbility));
            marketMembers[g].Add((uniqueId, rawValue, reputation, age, currentAbility));
          }

          if (natural)
          {
            naturals[g].Add((rawValue, currentAbility));
            marketNaturals[g].Add((uniqueId, rawValue, reputation, age, currentAbility));
          }
        }

        if (role[g] is { } roleValue)
        {
          roleEveryone[g].Add((roleValue, currentAbility));

          if (experienced)
          {
            roleMembers[g].Add((roleValue, currentAbility));
          }

          if (natural)
          {
            roleNaturals[g].Add((roleValue, currentAbility));
          }
        }

        // The role-fit population is the group's experienced players that have
        // skill scores there.
        if (experienced && SkillScoresAt(g, attributes) is { } skills)
        {
          roleFitMembers[g].Add(new RoleFitMember(skills, currentAbility));
        }
      }

      // Reports once every PageSize rows, at 20,000, 40,000 and so on; a final partial count is
      // not reported here.
      if (++read % PageSize == 0)
      {
        progress?.Report(new PercentileProgress("Building the comparison populations", read, total));
      }
    }

    var populations = new PositionPopulation[groups.Count];
    var rolePopulations = new PositionPopulation[groups.Count];
    var baselines = new MarketBaseline[groups.Count];
    for (var g = 0; g < groups.Count; g++)
    {
      // Each population is given its group's experienced, all-scored and natural lists, built the
      // same way for the match-engine and the role scores.
      populations[g] = PositionPopulation.Build(groups[g].Key, members[g], everyone[g], naturals[g]);
      rolePopulations[g] = PositionPopulation.Build(groups[g].Key, roleMembers[g], roleEveryone[g], roleNaturals[g]);

      // The natural players' baseline first; the experienced players' where
      // the naturals give none.
      baselines[g] = MarketBaseline.Build(marketNaturals[g]) ?? MarketBaseline.Build(marketMembers[g]);
    }

    // The edition's role-fit demand, taken per group.
    var driverOf = RoleFitDemand.ForEdition(PlayerProjectionPass.GameEditionOf(DuckBuild.ReadMeta(connection)));
    // Each group's role-fit population is built from the edition's demand for that group and its
    // members. Later code treats a null entry as a group with no role-fit population.
    var roleFit = new RoleFitPopulation[groups.Count];
    for (var g = 0; g < groups.Count; g++)
    {
      roleFit[g] = RoleFitPopulation.Build(groups[g].Key, driverOf.ForGroup(g), roleFitMembers[g]);
    }

    return new Populations(populations, rolePopulations, baselines, roleFit);
  }

  /// <summary>Each of the group's skills scored on these attributes, or null where the group has none.</summary>
  private static double?[]? SkillScoresAt(int group, int[] attributes)
  {
    // A group with no listed skills yields null, which keeps its players out of the role-fit
    // population and skips the group when scoring.
    var skills = RoleFitDemand.SkillIndexesByGroup[group];
    if (skills.Count == 0)
    {
      return null;
    }

    // One slot per listed skill, in SkillIndexesByGroup order; ScoreRoleFitAndSkills relies on
    // this order to map slot i back to its skill id.
    var scores = new double?[skills.Count];
    for (var i = 0; i < scores.Length; i++)
    {
      // A skill listed at a group but without a profile there throws, rather than producing a null
      // score.
      var profile = MatchEngineSkillPlaybook.Profiles[skills[i]][group]
        ?? throw new InvalidOperationException($"Skill {skills[i]} is listed as scored at group {group} but has no compiled profile.");
      scores[i] = MatchEngineScorer.RawAbility(profile, attributes);
    }

    return scores;
  }

  /// <summary>
  /// Fills the role fit and the per-skill surplus percentiles for every group that has both a
  /// role-fit population and skills, recomputing the skill scores from the attributes exactly as
  /// the gather did.
  /// </summary>
  private static void ScoreRoleFitAndSkills(Populations populations, int[] attributes, int ability, CalibratedRow row)
  {
    var groups = RolePlaybook.Groups;
    for (var g = 0; g < groups.Count; g++)
    {
      if (populations.RoleFit[g] is not { } population)
      {
        continue;
      }

      if (SkillScoresAt(g, attributes) is not { } skills)
      {
        continue;
      }

      // row.RoleFit is handed to the population for Score to fill.
      population.Score(skills, ability, row.RoleFit);

      // The percentile of each skill's surplus, given the ability.
      var skillIds = RoleFitDemand.SkillIndexesByGroup[g];
      for (var i = 0; i < skillIds.Count; i++)
      {
        if (skills[i] is not { } value)
        {
          continue;
        }

        // Indexed by skill id first, then by group; a null skill score leaves its slot unset.
        row.SkillSurplusPercentile[skillIds[i]][g] = Percentile(population.SkillSurplusPercentile(i, value, ability));
      }
    }
  }

  /// <summary>
  /// The columns copied into the working table. Together they cover everything GatherSelect,
  /// ReadSelect, the projection selects and Scorable name from the player side, since those read
  /// only from this table.
  /// </summary>
  private static IEnumerable<string> ReadColumns() =>
    new[] { "UniqueId", "CurrentAbility", "CurrentReputation", "Age",
     "MeBestFamiliarPositionKey", "MeAbilityRaw", "BestPositionScore" }
      .Concat(RolePlaybook.PositionColumns)
      .Concat(RolePlaybook.Groups.Select(group => MatchEngineScoreColumns.Raw(group.Key)))
      .Concat(RolePlaybook.Groups.Select(group => MatchEngineScoreColumns.Adjusted(group.Key)))
      .Concat(RolePlaybook.Groups.Select(group => PlayerScoreColumns.Score(group.Key)))
      .Concat(ScoringAttributes.Names);

  /// <summary>
  /// The populations' read: every scored player's ability, reputation, age,
  /// familiarity, scores and attributes, with his key last.
  /// </summary>
  private static string GatherSelect(string players)
  {
    var columns = new List<string>
    {
      "CurrentAbility", "CurrentReputation", "Age",
    };

    columns.AddRange(RolePlaybook.PositionColumns);
    columns.AddRange(RolePlaybook.Groups.Select(group => MatchEngineScoreColumns.Raw(group.Key)));
    columns.AddRange(RolePlaybook.Groups.Select(group => PlayerScoreColumns.Score(group.Key)));
    columns.AddRange(ScoringAttributes.Names);
    columns.Add("UniqueId");

    // Reads every Scorable row in one pass, ordered by UniqueId; the adjusted scores and the best
    // key are left out because the populations do not use them.
    return
      $"SELECT {string.Join(", ", columns)} FROM {players} " +
      $"WHERE {Scorable} " +
      $"ORDER BY UniqueId;";
  }

  /// <summary>
  /// Pages through Scorable rows by keyset on UniqueId, queues one calibration job per row, runs
  /// each page in parallel and writes it before reading the next page; PassWrites.Finish then
  /// completes the writer.
  /// </summary>
  private static async Task<long> WriteAsync(
    DuckDBConnection connection, string players, bool partOfRun, WriteTurn? turn, Populations populations,
    IProgress<PercentileProgress>? progress, long total, CancellationToken cancellationToken)
  {
    var groups = RolePlaybook.Groups;
    // Built here with the same ordinal keys as the Models' index.
    var keyIndex = groups
      .Select((group, g) => (group, g))
      .ToDictionary(pair => pair.group.Key, pair => pair.g, StringComparer.Ordinal);

    var select = ReadSelect(players);
    long written = 0;
    // Keyset cursor: it starts below any id and moves to the last id read, so each page asks for
    // UniqueId > after with LIMIT PageSize. After a first page of 20,000 rows it holds the
    // 20,000th id.
    long after = long.MinValue;
    var raw = new int?[groups.Count];
    var adjusted = new int?[groups.Count];
    var role = new int?[groups.Count];
    var attributes = new int[ScoringAttributes.Count];

    progress?.Report(new PercentileProgress("Calibrating players", 0, total));

    // Created on the first non-empty page, so a pass that writes nothing hands Finish a null
    // writer.
    DuckRowWriter? writer = null;
    while (true)
    {
      cancellationToken.ThrowIfCancellationRequested();

      var page = new List<Func<CalibratedRow>>(PageSize);
      using (var read = connection.CreateCommand())
      {
        read.CommandText = select;
        read.Parameters.Add(new DuckDBParameter("after", after));
        read.Parameters.Add(new DuckDBParameter("limit", PageSize));
        using var reader = await read.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
          // The reader's column order follows ReadSelect: id, ability, best key, reputation and
          // age, then the raw, adjusted and role scores and the attributes.
          var uniqueId = reader.GetInt64(0);
          var currentAbility = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
          var bestKey = reader.IsDBNull(2) ? null : reader.GetString(2);
          var reputation = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
          var age = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);

          var column = 5;
          for (var i = 0; i < raw.Length; i++)
          {
            raw[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < adjusted.Length; i++)
          {
            adjusted[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < role.Length; i++)
          {
            role[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < attributes.Length; i++)
          {
            attributes[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
            column++;
          }

          // The columns the jobs read travel as copies, since the loop reuses its own.
          var r = (int?[])raw.Clone();
          var a = (int?[])adjusted.Clone();
          var g = (int?[])role.Clone();
          var s = (int[])attributes.Clone();
          // Current players use their current ability for both the comparisons and the market,
          // with no projected market, so each surplus is ranked by its own baseline.
          page.Add(() => Calibrate(populations, keyIndex, uniqueId, currentAbility, bestKey, r, a, g, reputation, age,
                                   currentAbility, null, s));
          // Moving the cursor on every row makes the next page begin past this page's last id.
          after = uniqueId;
        }
      }

      // An empty page means the cursor has passed the last row.
      if (page.Count == 0)
      {
        break;
      }

      // The rows are independent once the populations are built; only
      // appending to the writer is sequential.
      var rows = CalibrateAll(page, cancellationToken);
      // WritePage appends the rows in the page's UniqueId order.
      WritePage(connection, rows, ref writer, cancellationToken, partOfRun);
      written += rows.Count;
      progress?.Report(new PercentileProgress("Calibrating players", written, total));
    }

    // Called even when no page was written, in which case the writer is null; it also receives the
    // written column names and the run's turn.
    PassWrites.Finish(connection, writer, partOfRun, Written, turn, cancellationToken);
    return written;
  }

  /// <summary>Runs the jobs in parallel, keeping their order.</summary>
  private static List<CalibratedRow> CalibrateAll(List<Func<CalibratedRow>> jobs, CancellationToken cancellationToken)
  {
    // Each job writes only its own slot, so the array keeps the jobs' order without a lock; a
    // cancelled token makes Parallel.For throw OperationCanceledException.
    var rows = new CalibratedRow[jobs.Count];
    Parallel.For(0, jobs.Count, new ParallelOptions { CancellationToken = cancellationToken }, i => rows[i] = jobs[i]());
    return rows.ToList();
  }

  private static string ReadSelect(string players)
  {
    // This order fixes the reader indexes in WriteAsync; adding a column here shifts every index
    // after it.
    var columns = new List<string> { "UniqueId", "CurrentAbility", "MeBestFamiliarPositionKey", "CurrentReputation", "Age" };
    columns.AddRange(RolePlaybook.Groups.Select(group => MatchEngineScoreColumns.Raw(group.Key)));
    columns.AddRange(RolePlaybook.Groups.Select(group => MatchEngineScoreColumns.Adjusted(group.Key)));
    columns.AddRange(RolePlaybook.Groups.Select(group => PlayerScoreColumns.Score(group.Key)));
    columns.AddRange(ScoringAttributes.Names);

    // Scorable limits the read to scored rows, and the cursor and LIMIT make each call return
    // exactly one page.
    return
      $"SELECT {string.Join(", ", columns)} FROM {players} " +
      $"WHERE {Scorable} AND UniqueId > $after " +
      $"ORDER BY UniqueId LIMIT $limit;";
  }

  /// <summary>
  /// Calibrates the projection table like WriteAsync, but from the scores projected at the
  /// ceilings, with potential ability in place of ability and a projected market for surplus
  /// ranking; its writer updates player_projection directly and is applied at the end.
  /// </summary>
  private static async Task<long> WriteProjectionAsync(
    DuckDBConnection connection,
    string players,
    Populations populations,
    IReadOnlySet<string> projectionColumns,
    IProgress<PercentileProgress>? progress,
    CancellationToken cancellationToken)
  {
    // Counted on the projection table alone, without the join to the working table that the pages
    // use.
    var total = DuckBuild.Count(connection, $"SELECT COUNT(*) FROM {"player_projection"} WHERE {ProjectionScorable};");
    progress?.Report(new PercentileProgress("Calibrating projected players", 0, total));

    var groups = RolePlaybook.Groups;
    var keyIndex = groups.Select((group, g) => (group, g)).ToDictionary(pair => pair.group.Key, pair => pair.g, StringComparer.Ordinal);
    var select = ProjectionReadSelect(players, projectionColumns);

    long written = 0;
    long after = long.MinValue;
    var marketBaselines = populations.Market;
    // Read in full before paging, because every page's surplus ranking needs the whole projected
    // market.
    var projectedPlayers = await ReadProjectedMarketAsync(connection, players, cancellationToken);
    var projectedMarket = ProjectedMarket.Build(marketBaselines, projectedPlayers);
    var raw = new int?[groups.Count];
    var adjusted = new int?[groups.Count];
    var role = new int?[groups.Count];
    var attributes = new int[ScoringAttributes.Count];
    DuckRowWriter? writer = null;
    while (true)
    {
      cancellationToken.ThrowIfCancellationRequested();

      var page = new List<Func<CalibratedRow>>(PageSize);
      using (var read = connection.CreateCommand())
      {
        read.CommandText = select;
        read.Parameters.Add(new DuckDBParameter("after", after));
        read.Parameters.Add(new DuckDBParameter("limit", PageSize));
        using var reader = await read.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
          var uniqueId = reader.GetInt64(0);
          // The reader's column order follows ProjectionReadSelect: id, ToAbility (used as the
          // ability), best key, then reputation, age and current ability from the working table.
          var potentialAbility = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
          var bestKey = reader.IsDBNull(2) ? null : reader.GetString(2);
          var reputation = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
          var age = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
          var currentAbility = reader.IsDBNull(5) ? 0 : reader.GetInt32(5);

          var column = 6;
          for (var i = 0; i < raw.Length; i++)
          {
            raw[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < adjusted.Length; i++)
          {
            adjusted[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < role.Length; i++)
          {
            role[i] = reader.IsDBNull(column) ? null : reader.GetInt32(column);
            column++;
          }

          for (var i = 0; i < attributes.Length; i++)
          {
            attributes[i] = reader.IsDBNull(column) ? 0 : reader.GetInt32(column);
            column++;
          }

          var r = (int?[])raw.Clone();
          var a = (int?[])adjusted.Clone();
          var g = (int?[])role.Clone();
          var s = (int[])attributes.Clone();
          // Potential ability drives the comparisons and current ability the market, and the
          // projected market ranks the surplus.
          page.Add(() => Calibrate(populations, keyIndex, uniqueId, potentialAbility, bestKey, r, a, g, reputation, age,
                                   currentAbility, projectedMarket, s));
          after = uniqueId;
        }
      }

      if (page.Count == 0)
      {
        break;
      }

      var rows = CalibrateAll(page, cancellationToken);
      WriteProjectionPage(connection, rows, ref writer, cancellationToken);
      written += rows.Count;
      progress?.Report(new PercentileProgress("Calibrating projected players", written, total));
    }

    // Applied only if a page was written; this writer is not staged and has no turn.
    writer?.Apply();
    return written;
  }

  /// <summary>
  /// The projected players' scores at the ceilings they were projected under,
  /// joined to the players' current reputation, age and ability.
  /// </summary>
  private static string ProjectionReadSelect(string players, IReadOnlySet<string> projectionColumns)
  {
    // The first six columns must stay in the order WriteProjectionAsync reads them, and the score
    // groups after them follow the same order as ReadSelect.
    var columns = new List<string>
    {
      "p.UniqueId", $"p.{"ToAbility"}",
      $"p.{PlayerProjectionColumns.Max("MeBestFamiliarPositionKey")}",
      // Reputation, age and current ability come from the players themselves.
      "q.CurrentReputation", "q.Age", "q.CurrentAbility",
    };

    columns.AddRange(RolePlaybook.Groups.Select(group =>
      $"p.{PlayerProjectionColumns.Max(MatchEngineScoreColumns.Raw(group.Key))}"));
    columns.AddRange(RolePlaybook.Groups.Select(group =>
      $"p.{PlayerProjectionColumns.Max(MatchEngineScoreColumns.Adjusted(group.Key))}"));
    columns.AddRange(RolePlaybook.Groups.Select(group =>
      $"p.{PlayerProjectionColumns.Max(PlayerScoreColumns.Score(group.Key))}"));

    // An attribute the projection does not hold is read from the player as he is.
    columns.AddRange(ScoringAttributes.Names.Select(name =>
      projectionColumns.Contains(PlayerProjectionColumns.Max(name)) ? $"p.{PlayerProjectionColumns.Max(name)}" : $"q.{name}"));

    // An inner join, so a projected row whose player is not in the working table is neither read
    // nor calibrated.
    return
      $"SELECT {string.Join(", ", columns)} FROM {"player_projection"} {"p"} " +
      $"JOIN {players} {"q"} ON {"q"}.UniqueId = {"p"}.{"UniqueId"} " +
      $"WHERE {ProjectionScorable} " +
      $"AND {"p"}.{"UniqueId"} > $after " +
      $"ORDER BY {"p"}.{"UniqueId"} LIMIT $limit;";
  }

  /// <summary>Every projected player with his projected raw scores, reputation, age and ability, for the projected market.</summary>
  private static async Task<List<ProjectedMarket.Player>> ReadProjectedMarketAsync(
    DuckDBConnection connection, string players, CancellationToken cancellationToken)
  {
    // The raw scores start at column 4, after id, reputation, age and ability. Each player gets a
    // fresh array because every array is kept in the list.
    var groups = RolePlaybook.Groups;
    var columns = new List<string>
    {
      "p.UniqueId",
      "q.CurrentReputation", "q.Age", "q.CurrentAbility",
    };
    columns.AddRange(groups.Select(group => $"p.{PlayerProjectionColumns.Max(MatchEngineScoreColumns.Raw(group.Key))}"));

    using var command = connection.CreateCommand();
    command.CommandText =
      $"SELECT {string.Join(", ", columns)} FROM {"player_projection"} {"p"} " +
      $"JOIN {players} {"q"} ON {"q"}.UniqueId = {"p"}.{"UniqueId"} " +
      $"WHERE {ProjectionScorable};";

    var read = new List<ProjectedMarket.Player>();
    using var reader = await command.ExecuteReaderAsync(cancellationToken);
    while (await reader.ReadAsync(cancellationToken))
    {
      var raw = new int?[groups.Count];
      for (var g = 0; g < raw.Length; g++)
      {
        raw[g] = reader.IsDBNull(4 + g) ? null : reader.GetInt32(4 + g);
      }

      // The record takes id, raw, reputation, age and ability, while the reader returns id,
      // reputation, age, ability and then raw.
      read.Add(new ProjectedMarket.Player(
        reader.GetInt64(0),
        raw,
        reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
        reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
        reader.IsDBNull(3) ? 0 : reader.GetInt32(3)));
    }

    return read;
  }

  /// <summary>
  /// One update per row, keyed by UniqueId. Writers is indexed in Written order and
  /// ProjectionWritten maps Written one to one, so index i names the same column in both.
  /// </summary>
  private static void WriteProjectionPage(
    DuckDBConnection connection,
    List<CalibratedRow> page,
    ref DuckRowWriter? writer,
    CancellationToken cancellationToken)
  {
    // Created once for the pass on the first page; unlike WritePage, it is not wrapped by
    // PassWrites.
    writer ??= DuckRowWriter.Update(connection, "player_projection", "UniqueId", ProjectionWritten);

    foreach (var row in page)
    {
      cancellationToken.ThrowIfCancellationRequested();
      writer.SetKey(row.UniqueId);
      for (var i = 0; i < Writers.Length; i++)
      {
        Writers[i](row, writer, i);
      }

      writer.Execute();
    }
  }

  /// <summary>The columns the projection's table holds.</summary>
  private static IReadOnlySet<string> ReadProjectionColumns(DuckDBConnection connection) =>
    DuckBuild.Columns(connection, "player_projection");

  /// <summary>
  /// The comparison populations, and each group's index by its key.
  /// </summary>
  internal sealed record Models(Populations Populations, Dictionary<string, int> KeyIndex);

  /// <summary>Each group's match-engine, role-score, market and role-fit populations.</summary>
  internal sealed record Populations(
    PositionPopulation[] MatchEngine,
    PositionPopulation[] Suitability,
    MarketBaseline[] Market,
    RoleFitPopulation[] RoleFit);

  /// <summary>A player's comparison columns, against the populations.</summary>
  private static CalibratedRow Calibrate(
    Populations populations,
    Dictionary<string, int> keyIndex,
    long uniqueId,
    int ability,
    string? bestFamiliarKey,
    int?[] raw,
    int?[] adjusted,
    int?[] role,
    int reputation,
    int age,
    int marketAbility,
    ProjectedMarket? projectedMarket,
    int[] attributes)
  {
    // The arrays are sized by the group count, and every slot stays null unless a score below
    // fills it.
    var row = new CalibratedRow(uniqueId, populations.MatchEngine.Length);

    // Role fit and skill percentiles, per group.
    ScoreRoleFitAndSkills(populations, attributes, ability, row);

    for (var g = 0; g < populations.MatchEngine.Length; g++)
    {
      // Against the group's population, wherever the match engine scored him.
      if (raw[g] is { } value)
      {
        var population = populations.MatchEngine[g];
        // Efficiency and its percentile depend on the ability, while effective CA and the ability
        // percentile depend on the score alone.
        row.Efficiency[g] = Round(population.Efficiency(value, ability));
        row.EffectiveCa[g] = Round(population.EffectiveCurrentAbility(value));
        row.AbilityPercentile[g] = Percentile(population.AbilityPercentile(value));
        row.EfficiencyPercentile[g] = Percentile(population.EfficiencyPercentile(value, ability));

        // Effective CA as he is today, from the familiarity-adjusted score.
        if (adjusted[g] is { } later)
        {
          row.EffectiveCaNow[g] = Round(population.EffectiveCurrentAbility(later));
        }

        // The delta needs a known ability and stays null when ability is 0; an effective CA of 142
        // against an ability of 130 gives a delta of 12.
        if (row.EffectiveCa[g] is { } worth && ability > 0)
        {
          row.CaDelta[g] = worth - ability;
        }

        // The surplus uses the market ability, which for a projection is current ability while the
        // ability is potential. A group without a baseline, or a null surplus, leaves both market
        // columns null.
        if (populations.Market[g] is { } baseline &&
            baseline.Surplus(value, reputation, age, marketAbility) is { } surplus)
        {
          row.MarketSurplusAt[g] = (int)Math.Round(surplus);
          row.MarketSurplusPercentileAt[g] = RankSurplus(baseline, projectedMarket, g, surplus);
        }
      }

      // The role score's fit and percentiles in the group.
      if (role[g] is { } roleValue)
      {
        // The role score is compared against the group's role-score population, independently of
        // the match-engine branch above.
        var suitability = populations.Suitability[g];
        row.ScoreFit[g] = Round(suitability.Efficiency(roleValue, ability));
        row.ScorePercentile[g] = Percentile(suitability.AbilityPercentile(roleValue));
        row.ScoreFitPercentile[g] = Percentile(suitability.EfficiencyPercentile(roleValue, ability));
      }
    }

    // A null or unrecognised best key leaves every overall column null.
    if (bestFamiliarKey is not null && keyIndex.TryGetValue(bestFamiliarKey, out var best))
    {
      row.OverallEfficiency = row.Efficiency[best];
      row.OverallEffectiveCa = row.EffectiveCa[best];
      row.OverallAbilityPercentile = row.AbilityPercentile[best];
      row.OverallEfficiencyPercentile = row.EfficiencyPercentile[best];

      // The overall figures are those at the best familiar position.
      if (row.EffectiveCa[best] is { } worthAt && ability > 0)
      {
        // An effective CA of 120 against an ability of 130 gives delta -10, wasted 10 and bonus 0;
        // 140 against 130 gives 10, 0 and 10.
        var delta = worthAt - ability;
        row.CaEfficiencyDelta = delta;
        row.WastedCa = Math.Max(0, -delta);
        row.BonusCa = Math.Max(0, delta);
      }

      // Recomputes the surplus from the raw score at the best group, which matches MarketSurplusAt
      // for that group.
      if (raw[best] is { } wageValue &&
          populations.Market[best] is { } overall &&
          overall.Surplus(wageValue, reputation, age, marketAbility) is { } surplus)
      {
        row.MarketSurplus = (int)Math.Round(surplus);

        // Ranked within the same group.
        row.MarketSurplusPercentile = RankSurplus(overall, projectedMarket, best, surplus);
      }
    }

    return row;
  }

  /// <summary>
  /// With a projected market, the surplus is ranked among the projected players of the group;
  /// otherwise it is ranked against the baseline's own population. Both results are rounded to one
  /// decimal.
  /// </summary>
  private static double? RankSurplus(MarketBaseline baseline, ProjectedMarket? projectedMarket, int group, double surplus) =>
    projectedMarket is not null
      ? Percentile(projectedMarket.Percentile(group, surplus))
      : Math.Round(baseline.Percentile(surplus), 1);

  private static void WritePage(
    DuckDBConnection connection,
    List<CalibratedRow> page,
    ref DuckRowWriter? writer,
    CancellationToken cancellationToken,
    bool partOfRun = false)
  {
    // Created once for the whole pass and wrapped by PassWrites.Staged according to partOfRun.
    writer ??= PassWrites.Staged(DuckRowWriter.Update(connection, "players", "UniqueId", Written), partOfRun);

    foreach (var row in page)
    {
      cancellationToken.ThrowIfCancellationRequested();
      writer.SetKey(row.UniqueId);
      for (var i = 0; i < Writers.Length; i++)
      {
        Writers[i](row, writer, i);
      }

      writer.Execute();
    }
  }

  /// <summary>
  /// Puts back to unknown what this pass wrote, for every player that is no
  /// longer scored, so a rerun leaves what a first run would have.
  /// </summary>
  private static void ClearStale(DuckDBConnection connection)
  {
    // Only rows that are no longer Scorable and still hold some written value are updated, so a
    // database with no stale values is left unchanged.
    var clear = Written.Select(column => $"{column} = NULL");
    var anything = Written.Select(column => $"{column} IS NOT NULL");

    using var command = connection.CreateCommand();
    command.CommandText =
      $"UPDATE players SET {string.Join(", ", clear)} " +
      $"WHERE NOT {Scorable} AND ({string.Join(" OR ", anything)});";
    command.ExecuteNonQuery();
  }

  /// <summary>
  /// Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4; a null stays
  /// null.
  /// </summary>
  private static int? Round(double? value) => value is { } v ? (int)Math.Round(v) : null;

  /// <summary>A percentile stored as a number between 0 and 100, to one decimal place.</summary>
  private static double? Percentile(double? value) => value is { } v ? Math.Round(v, 1) : null;
}
