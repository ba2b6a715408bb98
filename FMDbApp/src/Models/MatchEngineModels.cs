using System.Windows.Input;

using IxreVia.Application.Players;
using IxreVia.Contracts.Players;

namespace FMDbApp.Models;

/// <summary>
/// One position's figures, laid out the way the comparison table shows them. Every read is
/// nullable because a snapshot player (a scout report, a retired man, anyone without a CA/PA
/// block today) carries a rating menu but nothing to rate it against.
/// </summary>
public sealed partial record MatchEngineScore(
	string PositionKey,
	string PositionId,
	string Label,
	int Raw,
	int Adjusted,
	int FamiliarityRating,
	string FamiliarityLabel,
	double FamiliarityMultiplier,
	int? Efficiency,
	int? EffectiveCa,
	double? AbilityPercentile,
	double? EfficiencyPercentile,
	int? CurrentAbility,
	int? EffectiveCaNow = null)
{
	/// <summary>
	/// Translates the wire shape into the comparison board's own, so the .razor never names a
	/// Contracts type.
	/// </summary>
	public static MatchEngineScore From(MatchEngineScoreDto dto) => new(
		dto.PositionKey, dto.PositionId, dto.Label, dto.Raw, dto.Adjusted,
		dto.FamiliarityRating, dto.FamiliarityLabel, dto.FamiliarityMultiplier,
		dto.Efficiency, dto.EffectiveCa, dto.AbilityPercentile, dto.EfficiencyPercentile,
		dto.CurrentAbility, dto.EffectiveCaNow);

	/// <summary>
	/// Maps each score through the single-score overload and keeps the input's order. An empty
	/// input gives an empty list. ToList materialises the result, so the board holds its own list
	/// rather than a lazy query.
	/// </summary>
	public static IReadOnlyList<MatchEngineScore> From(IReadOnlyList<MatchEngineScoreDto> scores) =>
		scores.Select(From).ToList();

	/// <summary>Raw beside the Adjusted figure, so a shape-specific table sits one tap away.</summary>
	public bool ShowRaw { get; init; }

	/// <summary>
	/// What the cell leads with: the Adjusted figure, one tap away from the Raw the information
	/// room's own tables print. The comparison board is a settings surface, so the number it shows
	/// by default is the number the engine actually uses; the discount and the shape stay a tap away.
	/// </summary>
	public int Value => ShowRaw ? Raw : Adjusted;

	/// <summary>
	/// The effectiveness figure the cell leads with. With <see cref="ShowRaw"/> off it is
	/// <see cref="EffectiveCaNow"/> where that is known, else <see cref="EffectiveCa"/>; with
	/// <see cref="ShowRaw"/> on it is this snapshot's <see cref="EffectiveCa"/> exactly as the engine
	/// computed it. <see cref="CaDelta"/> stays a plain <c>EffectiveCa - CurrentAbility</c> either way.
	/// </summary>
	public int? ShownEffectiveCa => ShowRaw ? EffectiveCa : EffectiveCaNow ?? EffectiveCa;

	/// <summary>The tile's details button; null where there is nothing to break down.</summary>
	public ICommand? BreakdownCommand { get; init; }

	/// <summary>
	/// Effectiveness at 100% match-fitness, as against <see cref="CurrentAbility"/>. Null where
	/// either end of the subtraction is; a negative figure is the saved condition showing.
	/// </summary>
	public int? CaDelta =>
		EffectiveCa is { } ca && CurrentAbility is { } current && current > 0
			? ca - current
			: null;
}

/// <summary>
/// The breakdown panel's figures: both tables, the player's exact squad spot measured two ways, and
/// the personality+condition figure a future pane would project in, or null where there is no future
/// pane at all.
/// </summary>
public sealed record MatchEngineBreakdown(
	string PlayerName,
	MatchEngineScore Now,
	MatchEngineScore? Future,
	int ProjectedAbility)
{
	/// <summary>
	/// Translates the wire shape into the breakdown view's own, so the .razor never names a Contracts
	/// type any more than they do for the comparison board beside it.
	/// </summary>
	public static MatchEngineBreakdown From(MatchEngineExplanation explanation) => new(
		explanation.PlayerName,
		MatchEngineScore.From(explanation.Now),
		explanation.Future is { } future ? MatchEngineScore.From(future) : null,
		explanation.ProjectedAbility);
}

/// <summary>
/// One position tile: its score, the role button's caption and phase text, and the commands the
/// tile's buttons raise.
/// </summary>
public sealed record PositionRing(
	RatingScore Score,
	string RoleButtonText,
	string RolePhaseText)
{
	/// <summary>
	/// Init-only and outside the positional parameters, so it is set by object initializer, and a
	/// with-expression carries it over unchanged. Record equality compares this reference too, so
	/// two rings with the same score and captions but different command instances are not equal.
	/// </summary>
	public ICommand? SelectCommand { get; init; }

	/// <summary>
	/// Nullable like SelectCommand, and set the same way by initializer. Its reference also takes
	/// part in the record's equality.
	/// </summary>
	public ICommand? ShowRolesCommand { get; init; }
}
