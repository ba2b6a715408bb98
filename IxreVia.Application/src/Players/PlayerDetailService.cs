/*
 * Builds the player detail payload from stored rows. Position and role suitabilities come from the
 * attribute scorer, and match-engine scores come from PlayerMatchEngineScorer. When a projected
 * row is supplied, Build scores both today's and the projected attributes and pairs the two engine
 * results by position key. BuildSnapshot scores a stored row with no projection, after clearing
 * derived columns. Row copies are made through reflection over PlayerRow's public read/write
 * properties, and these lookups are resolved once into static tables.
 */
using System.Reflection;
using IxreVia.Contracts;
using IxreVia.Contracts.Players;
using FMReader.Models;
using FMScoring;
using FMTools.Models;
using FMTools.Suitability;

namespace IxreVia.Application.Players;

/// <summary>
/// Composes the detail view's payload: the player's position and role
/// suitabilities and match-engine scores today and, when a projected row is
/// supplied, the same computed from the projected attributes.
/// </summary>
public sealed class PlayerDetailService
{
	/// <summary>
	/// Only properties that can be both read and written are kept, so the copy loops can get a
	/// value from one row and set it on another.
	/// </summary>
	private static readonly Dictionary<string, PropertyInfo> RowProperties = typeof(PlayerRow)
		.GetProperties(BindingFlags.Public | BindingFlags.Instance)
		.Where(p => p.CanRead && p.CanWrite)
		.ToDictionary(p => p.Name, StringComparer.Ordinal);

	/// <summary>
	/// Every nullable score-family column on `PlayerRow`. A stored row has these
	/// cleared, bar the ones a snapshot keeps (see `WithoutDerivedColumns`).
	/// </summary>
	private static readonly PropertyInfo[] DerivedProperties = PlayerScoreColumns.All
		.Concat(MatchEngineScoreColumns.All)
		.Concat(MatchEngineSkillScoreColumns.All)
		.Concat(JoinLikelihoodColumns.All)
		.Concat(SquadFitColumns.All)
		.Concat(WorkPermitColumns.All)
		.Select(c => c.Name)
		.Distinct(StringComparer.Ordinal)
		.Select(name => RowProperties.GetValueOrDefault(name))
		.Where(p => p is not null && (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) is not null))
		.Select(p => p!)
		.ToArray();

	public PlayerDetailDto Build(
		PlayerRow row,
		LikelyPriceDto likelyPrice,
		PlayerRow? projectedRow = null,
		int projectedAbility = 0)
	{
		var nowFound = PlayerRowMapper.ToFoundPlayer(row);

		PlayerAttributes? projectedAttributes = null;

		ProjectedHeightDto? projectedHeight = null;
		// Keeps the row as supplied, because projectedRow is replaced below by a copy of today's
		// row with only the projected attributes and ability. The engine scorer gets this
		// original.
		var futureRow = projectedRow;
		if (projectedRow is not null)
		{
			// Without a supplied ability the projection is scored at today's.
			if (projectedAbility <= 0)
			{
				projectedAbility = nowFound.CurrentAbility;
			}

			var projectedCm = projectedRow.HeightCm;
			// Height is reported only when it grows from a known current value. For example, 180
			// today and 184 projected gives Expected, Low and High all at 184.
			if (projectedCm > row.HeightCm && row.HeightCm > 0)
			{
				projectedHeight = new ProjectedHeightDto(
					CurrentCm: row.HeightCm,
					ExpectedCm: projectedCm,
					LowCm: projectedCm,
					HighCm: projectedCm);
			}

			projectedAttributes = PlayerRowMapper.ToFoundPlayer(projectedRow).Attributes;
			projectedRow = WithAttributes(row, projectedAttributes, projectedAbility);
		}
		else
		{
			// With no projection, the returned ability is 0, whatever the caller passed.
			projectedAbility = 0;
		}

		var nowPositions = ScorePositions(nowFound, nowFound.Attributes, row);
		// Projected positions are scored with no row, so their roles carry no match-engine fit.
		var projectedPositions = projectedAttributes is null
			? new List<PositionSuitabilityDto>()
			: ScorePositions(nowFound, projectedAttributes, null);

		IReadOnlyList<MatchEngineScoreDto> nowEngine = PlayerMatchEngineScorer.Score(
			nowFound, nowFound.Attributes, row, false, nowFound.CurrentAbility, 0);
		IReadOnlyList<MatchEngineScoreDto> futureEngine = projectedAttributes is null
			? Array.Empty<MatchEngineScoreDto>()
			: PlayerMatchEngineScorer.Score(
				nowFound, projectedAttributes, futureRow, false, projectedAbility, 0);
		// Each current engine score is paired with the projected score for the same position key.
		// The pair is null when there is no projection or no matching key.
		var matchEngine = nowEngine.Select(n => new MatchEngineBreakdownDto(
			n.PositionKey,
			n,
			futureEngine.FirstOrDefault(f => f.PositionKey == n.PositionKey))).ToList();

		return new PlayerDetailDto(
			Player: row,
			Projected: projectedRow,
			ProjectedAbility: projectedAbility,
			LikelyPrice: likelyPrice,
			Positions: nowPositions,
			ProjectedPositions: projectedPositions,
			MatchEngine: matchEngine,
			ProjectedHeight: projectedHeight,
			ProjectionWithheld: projectedRow is null);
	}

	/// <summary>
	/// Scores a stored row as recorded, with no projection, after clearing the
	/// derived score columns a snapshot does not keep.
	/// </summary>
	public PlayerDetailDto BuildSnapshot(PlayerRow snapshot)
	{
		var row = WithoutDerivedColumns(snapshot);
		var found = PlayerRowMapper.ToFoundPlayer(row);
		var positions = ScorePositions(found, found.Attributes, null);
		// The engine scorer receives the cleared row, while position scoring gets no row, so role
		// match-engine fits stay null in a snapshot.
		var engine = PlayerMatchEngineScorer.Score(found, found.Attributes, row, false, found.CurrentAbility, 0)
			.Select(n => new MatchEngineBreakdownDto(n.PositionKey, n, null));
		return new PlayerDetailDto(
			Player: row,
			Projected: null,
			ProjectedAbility: 0,
			LikelyPrice: null,
			Positions: positions,
			ProjectedPositions: [],
			MatchEngine: engine.ToList(),
			ProjectedHeight: null,
			ProjectionWithheld: false);
	}

	/// <summary>
	/// A copy of the row with every derived score column cleared, except those
	/// named in `SnapshotScoreColumns.Names`.
	/// </summary>
	public static PlayerRow WithoutDerivedColumns(PlayerRow source)
	{
		var row = new PlayerRow();
		foreach (var property in RowProperties.Values)
		{
			// Values are assigned as-is, property by property, before the derived columns are
			// cleared.
			property.SetValue(row, property.GetValue(source));
		}
		foreach (var property in DerivedProperties)
		{
			// Columns a snapshot keeps retain the source values copied above.
			if (SnapshotScoreColumns.Names.Contains(property.Name))
			{
				continue;
			}
			property.SetValue(row, null);
		}
		return row;
	}

	private static List<PositionSuitabilityDto> ScorePositions(
		FoundPlayer player,
		PlayerAttributes attributes,
		PlayerRow? row)
	{
		var scored = PlayerSuitabilityService.ScoreAllPositions(attributes, player.Position, player.Positions);

		var keyByPositionId = RolePlaybook.Groups.ToDictionary(
			g => g.PositionId,
			g => g.Key,
			StringComparer.Ordinal);

		// Positions are listed best-first by assignment score.
		return scored
			.OrderByDescending(s => s.AssignmentScore100)
			.Select(s =>
			{
				// Falls back to the position id when no playbook group claims that position.
				var key = keyByPositionId.GetValueOrDefault(s.PositionId, s.PositionId);
				return new PositionSuitabilityDto(
					PositionId: s.PositionId,
					PositionKey: key,
					DisplayName: s.PositionDisplayName,
					AssignmentScore: (int)Math.Round(s.AssignmentScore100),
					InPossession: s.InPossessionResults.Select(r => ToDto(r, ScoringPhase.InPossession, row, positionKey: key)).ToList(),
					OutOfPossession: s.OutOfPossessionResults.Select(r => ToDto(r, ScoringPhase.OutOfPossession, row, positionKey: key)).ToList());
			}).ToList();
	}

	private static RoleSuitabilityDto ToDto(SuitabilityResult result, ScoringPhase phase, PlayerRow? row, string positionKey)
	{
		var attributeTiers = new Dictionary<string, string>(StringComparer.Ordinal);
		foreach (var breakdown in result.TierBreakdowns)
		{
			foreach (var contribution in breakdown.Contributions)
			{
				// An attribute named in several tier breakdowns keeps the tier of the last one
				// visited.
				attributeTiers[contribution.AttributeName] = contribution.Tier.ToString();
			}
		}

		return new RoleSuitabilityDto(
			RoleId: result.RoleId,
			DisplayName: result.RoleDisplayName,
			Phase: phase,
			AdjustedScore: (int)Math.Round(result.AdjustedScore100),
			TierByAttribute: attributeTiers,
			MatchEngineFit: row is not null
				? RoleFitColumns.Read(row, MatchEngineRoleFitColumns.Column(positionKey, phase, result.RoleId))
				: null);
	}

	/// <summary>
	/// A copy of <paramref name="source" /> carrying the projected ability and the
	/// dehydrated projected attributes.
	/// </summary>
	private static PlayerRow WithAttributes(PlayerRow source, PlayerAttributes attributes, int ability)
	{
		var row = new PlayerRow();
		foreach (var property in RowProperties.Values)
		{
			property.SetValue(row, property.GetValue(source));
		}
		var vector = ScoringAttributes.CreateVector();
		ScoringAttributes.Dehydrate(attributes, vector);
		// The vector is indexed in parallel with ScoringAttributes.Names. Names with no matching
		// int property on the row are skipped and keep today's value.
		for (var i = 0; i < vector.Length; i++)
		{
			if (RowProperties.TryGetValue(ScoringAttributes.Names[i], out var property)
				&& property.PropertyType == typeof(int))
			{
				property.SetValue(row, vector[i]);
			}
		}
		// Set after the copy so it overrides the copied current ability.
		row.CurrentAbility = ability;
		return row;
	}

	/// <summary>
	/// Reads the match-engine role-fit columns by name, with the reflection
	/// lookups resolved once.
	/// </summary>
	private static class RoleFitColumns
	{
		public static double? Read(PlayerRow row, string column)
			=> Readers.TryGetValue(column, out var read) ? read(row) : null;

		private static Dictionary<string, Func<PlayerRow, double?>> Build()
		{
			Dictionary<string, Func<PlayerRow, double?>> readers = new(StringComparer.Ordinal);
			foreach (var role in MatchEngineRoleFitColumns.Roles)
			{
				var property = typeof(PlayerRow).GetProperty(role.Column, BindingFlags.Public | BindingFlags.Instance);
				// Roles whose column is missing or not a double? get no reader, so Read returns
				// null for them.
				if (property?.PropertyType != typeof(double?))
				{
					continue;
				}
				// Each reader captures its own PropertyInfo, so a lookup costs one dictionary hit
				// plus a reflective get.
				readers[role.Column] = row => (double?)property!.GetValue(row);
			}
			return readers;
		}

		private static readonly Dictionary<string, Func<PlayerRow, double?>> Readers = Build();
	}
}

/// <summary>
/// Carries a player's name with the current and projected engine scores and the ability the
/// projection was scored at.
/// </summary>
public sealed record MatchEngineExplanation(
	string PlayerName,
	MatchEngineScoreDto Now,
	MatchEngineScoreDto Future,
	int ProjectedAbility);
