/*
 * Ranks every other member of a cached, packed population by how closely its attribute shape
 * matches one target player. Find validates the request, resolves the target (its projected row
 * when asked), fetches the population from the shared cache for the chosen mode, then makes one
 * pass that drops candidates failing the id filter, club exclusion, positional cosine,
 * shared-trait or level checks. Survivors are scored by raw or match-engine-weighted residual
 * distance plus an optional level penalty. Only the best few are then loaded as full rows in a
 * single query and paired with per-slot comparisons.
 */
using System.Numerics;
using IxreVia.Contracts;
using IxreVia.Contracts.Errors;
using IxreVia.Contracts.Players;
using FMPlayerDb;
using FMScoring;

namespace IxreVia.Application.Players.Similarity;

/// <summary>
/// Ranks the population against one player. The population is already packed, so this is pure arithmetic
/// over float spans: no DuckDB round trips, no per-candidate decoding, and it stays linear in candidates.
/// </summary>
public sealed class SimilarPlayerFinder
{
    /// <summary>
    /// The cache keys populations by file identity and projection mode, so repeated searches
    /// against one database reuse a single build.
    /// </summary>
    private ShapePopulationCache _cache;

    public SimilarPlayerFinder(ShapePopulationCache cache)
    {
        _cache = cache;
    }

    public SimilarPlayersPageDto Find(PlayerQuery query, long targetUid, SimilarPlayersRequest request)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(request);
        Validate(request);

        // Rank at the same attributes the screen shows.
        var projected = request.UseProjectedAttributes;
        // Checked before any lookup so an impossible projected request fails without touching the
        // population.
        if (projected && !query.SupportsProjectedAttributes)
        {
            throw new ValidationException("This database holds no projection to compare at.", "UseProjectedAttributes");
        }

        // The stored row is fetched even in projected mode, since a missing player must surface as
        // not found before the projection is consulted.
        var target = query.FindById(targetUid) ?? throw new NotFoundException("No such player.");
        var targetAttributed = projected
            ? (ProjectedRowReader.Read(query, targetUid)
               ?? throw new ValidationException("No projection is stored for this player.", "UseProjectedAttributes"))
            : target;

        var population = _cache.Get(query, projected);
        // A negative index means the player was left out of the population when it was built.
        var targetIndex = population.IndexOf(targetUid);
        if (targetIndex < 0)
        {
            throw new ValidationException("This player cannot be compared: he has no attributes on record, or is rated at no position.");
        }

        var group = population.Groups[targetIndex];
        ReadOnlySpan<bool> slots = PlayerShape.ComparableSlots(group);
        var targetResiduals = population.ResidualsOf(targetIndex);
        var targetPositions = population.PositionsOf(targetIndex);
        var targetTraits = population.TraitMasks[targetIndex];
        var targetLevel = population.MatchEngineAbility[targetIndex];
        var targetClub = population.ClubIds[targetIndex];
        // The anchor falls back from best familiar position to best position to the position
        // group's key; the display name then falls back to the key itself when no scored position
        // matches.
        var anchorKey = targetAttributed.MeBestFamiliarPositionKey ?? targetAttributed.MeBestPositionKey ?? PlayerShape.PositionKeyOfGroup(group) ?? "";
        var anchorDisplay = ScoredPositions.All.FirstOrDefault(p => p.Key == anchorKey)?.DisplayName ?? anchorKey;

        var edition = GameEdition(query);
        var weights = PlayerShape.MatchEngineWeights(anchorKey, edition);

        // A target ability of -1 disables the level term. Example: LevelWeight 0.3 gives 0.02 per
        // ability point, so a 10-point gap adds 0.2 to the score.
        var useLevel = request.LevelWeight > 0 && targetLevel != -1;
        var levelEach = useLevel ? request.LevelWeight / 15.0 : 0.0;

        var candidates = new List<Candidate>();

        // The request's filter is applied by id up front: the population alone knows nothing of
        // attribute bounds or the other axes a filter may carry.
        var permitted = PreMask(query, request.Filter, projected);

        // Cheap checks come before the distance arithmetic so rejected candidates cost little.
        for (var i = 0; i < population.Count; i++)
        {
            if (i == targetIndex)
            {
                continue;
            }

            // A null set means no filter was given, so every id passes.
            if (permitted != null && !permitted.Contains(population.UniqueIds[i]))
            {
                continue;
            }

            // A target club of 0 skips this exclusion entirely.
            if (request.ExcludeTargetClub && targetClub != 0 && population.ClubIds[i] == targetClub)
            {
                continue;
            }

            var cosine = PlayerShape.PositionalCosine(targetPositions, population.PositionsOf(i));
            if (cosine < request.PositionalThreshold)
            {
                continue;
            }

            // Traits are bit masks, so AND then popcount counts traits both players have.
            var shared = BitOperations.PopCount((ulong)(targetTraits & population.TraitMasks[i]));
            if (request.MinSharedTraits is { } minimum && shared < minimum)
            {
                continue;
            }

            var level = population.MatchEngineAbility[i];
            // When the level term is on, a candidate with no recorded ability is dropped rather
            // than given an arbitrary gap.
            if (useLevel && level == -1)
            {
                continue;
            }

            var other = population.ResidualsOf(i);
            var raw = PlayerShape.Distance(targetResiduals, other, slots);
            // Without position weights the weighted distance equals the raw one, so weighted
            // ranking behaves like raw ranking.
            var weighted = weights is null ? raw : PlayerShape.Distance(targetResiduals, other, slots, weights);
            var score = (request.RankBy == SimilarityRanking.MatchEngineWeighted ? weighted : raw)
                      + (useLevel ? levelEach * Math.Abs(targetLevel - level) : 0.0);

            candidates.Add(new Candidate(i, raw, weighted, score, cosine, shared));
        }

        // Lower scores rank first; equal scores are ordered by unique id so results are
        // repeatable.
        var top = candidates.OrderBy(c => c.Score).ThenBy(c => population.UniqueIds[c.Index]).Take(request.Take).ToList();
        var rows = LoadRows(query, top.Select(w => population.UniqueIds[w.Index]).ToList(), projected);

        var result = new List<SimilarPlayerDto>(top.Count);
        foreach (var winner in top)
        {
            // A winner whose row did not come back is skipped, so the page can hold fewer than
            // Take players.
            if (!rows.TryGetValue(population.UniqueIds[winner.Index], out var row))
            {
                continue;
            }

            result.Add(new SimilarPlayerDto(
                row,
                ShapeDistance: Math.Round(winner.Distance, 3),
                WeightedShapeDistance: Math.Round(winner.Weighted, 3),
                Score: Math.Round(winner.Score, 3),
                PositionalSimilarity: Math.Round(winner.Cosine, 3),
                SharedTraits: winner.SharedTraits,
                Comparison: PlayerShape.Compare(targetResiduals, population.ResidualsOf(winner.Index), slots)));
        }

        // CandidatesConsidered counts every candidate that passed the filters, not just those
        // returned.
        return new SimilarPlayersPageDto(
            targetAttributed,
            AnchorPositionKey: anchorKey,
            AnchorPositionName: anchorDisplay,
            TargetSignature: PlayerShape.Signature(targetResiduals, slots),
            Players: result,
            CandidatesConsidered: candidates.Count,
            LevelApplied: useLevel,
            MatchEngineModel: PlayerShape.MatchEngineModel(edition));
    }

    private static int GameEdition(PlayerQuery query)
    {
        try
        {
            return PlayerProjectionPass.GameEditionOf(query.ReadMeta());
        }
        catch (Exception)
        {
            return 0; // a database too old to carry the edition names the default model
        }
    }

    private static void Validate(SimilarPlayersRequest request)
    {
        // Take is capped at 100 because LoadRows fetches exactly that many rows.
        if (request.Take is < 1 or > 100)
        {
            throw ValidationException.For(nameof(request.Take), "Take must be between 1 and 100.");
        }

        if (request.PositionalThreshold is < 0.0 or > 1.0 || double.IsNaN(request.PositionalThreshold))
        {
            throw ValidationException.For(nameof(request.PositionalThreshold), "The positional threshold must be between 0 and 1.");
        }

        if (request.LevelWeight is < 0.0 or > 1.0 || double.IsNaN(request.LevelWeight))
        {
            throw ValidationException.For(nameof(request.LevelWeight), "The level weight must be between 0 and 1.");
        }

        // Null ignores traits; zero is rejected rather than treated as no minimum.
        if (request.MinSharedTraits is { } minimum && minimum < 1)
        {
            throw ValidationException.For(nameof(request.MinSharedTraits), "Shared traits must be at least 1, or unset to ignore traits.");
        }
    }

    /// <summary>
    /// Asks the query engine which players the filter admits, measured at the same attributes the ranking
    /// uses, rather than re-implementing the filter here.
    /// </summary>
    /// <remarks>Null means the filter said nothing a candidate could fail, so the engine is not asked at
    /// all — an unfiltered request costs nothing extra.</remarks>
    private static HashSet<long>? PreMask(PlayerQuery query, PlayerFilter? filter, bool projected)
    {
        if (filter is null || filter.IsEmpty)
        {
            return null;
        }

        filter.UseProjectedAttributes = projected;
        return query.QueryIds(filter);
    }

    private static Dictionary<long, PlayerRow> LoadRows(PlayerQuery query, IReadOnlyCollection<long> uids, bool projected)
    {
        if (uids.Count == 0)
        {
            return [];
        }

        // One query fetches all winners by id; no sort is needed because order comes from the
        // ranked list.
        var loaded = query.Query(
            new PlayerFilter { UniqueIds = uids, UseProjectedAttributes = projected },
            Array.Empty<SortSpec>(),
            skip: 0,
            take: uids.Count).Rows;
        return loaded.ToDictionary(r => r.UniqueId);
    }

    /// <summary>
    /// Index points into the population arrays; the other fields are the metrics shown for that
    /// candidate.
    /// </summary>
    private readonly record struct Candidate(int Index, double Distance, double Weighted, double Score, double Cosine, int SharedTraits);
}
