using IxreVia.Application.Players;
using IxreVia.Application.Squad;
using IxreVia.Contracts;
using IxreVia.Contracts.Squad;
using FMReader.Models;
using FMTools.Models;
using FMTools.Suitability;

namespace FMDbApp.Services;

/// <summary>
/// The squad planner's score sheet: each player scored at every position and role, as he stands and as the
/// projection has him, on the twenty-point scale the planner shows. The scoring is the suitability model's own, run
/// over the stored attributes; the Effective CA is read off the row.
/// </summary>
public sealed class SquadScoreSheet
{
    /// <summary>The row columns a player is scored from: the squad row's and the effective CA at each position.</summary>
    public static IReadOnlyList<string> CurrentColumns { get; } = PlayerRowMapper.ReadColumns
        .Concat(ScoredPositions.All.SelectMany(p => new[] { MatchEngineScoreColumns.EffectiveCaNow(p.Key), MatchEngineScoreColumns.EffectiveCa(p.Key) }))
        .Distinct(StringComparer.Ordinal).ToArray();

    /// <summary>The same columns read through the projection.</summary>
    public static IReadOnlyList<string> ProjectedColumns { get; } = CurrentColumns;

    /// <summary>
    /// One entry per row: now, and the projected future where a projected row is there (else the present again,
    /// marked not projected).
    /// </summary>
    public IReadOnlyList<SquadPlayerScoresDto> ScoreAll(IReadOnlyList<PlayerRow> rows,
        IReadOnlyDictionary<long, PlayerRow> projected, IReadOnlyDictionary<long, int> projectedAbilities)
    {
        var sheet = new List<SquadPlayerScoresDto>(rows.Count);
        foreach (var row in rows)
        {
            var player = PlayerRowMapper.ToFoundPlayer(row);
            var future = projected.GetValueOrDefault(row.UniqueId);
            var now = Perspective(player, SquadProjection.Current(player), row);
            var later = Perspective(player,
                SquadProjection.FromStored(player, future, projectedAbilities.TryGetValue(row.UniqueId, out var ability) ? ability : null),
                future ?? row);
            sheet.Add(new SquadPlayerScoresDto(row.UniqueId, now, later));
        }
        return sheet;
    }

    /// <summary>
    /// Every position under one perspective. Familiarity is always the player's own today, so a projected reading is
    /// scored as he plays now.
    /// </summary>
    private static SquadPerspectiveScoresDto Perspective(FoundPlayer player, SquadPerspective perspective, PlayerRow row)
    {
        var positions = new List<SquadPositionScoresDto>();
        var summaries = PlayerSuitabilityService.ScoreAllPositions(perspective.Attributes, player.Position, player.Positions);
        foreach (var position in Positions.All)
        {
            var summary = summaries.First(s => s.PositionTypeName == position.GetType().Name);
            positions.Add(new SquadPositionScoresDto(
                summary.PositionTypeName,
                IxreVia.Application.Squad.SquadScoring.PositionKey(position) ?? summary.PositionTypeName,
                (int)Math.Round(summary.AssignmentScore100, MidpointRounding.AwayFromZero),
                summary.BestInPossession?.AdjustedScore20 ?? 0,
                summary.BestOutOfPossession?.AdjustedScore20 ?? 0,
                IxreVia.Application.Squad.SquadScoring.EffectiveCa(row, position),
                Roles(summary.InPossession, r => r.AdjustedScore20),
                Roles(summary.OutOfPossession, r => r.AdjustedScore20),
                IxreVia.Application.Squad.SquadScoring.EffectiveCaIfFamiliar(row, position),
                Roles(summary.InPossession, r => r.AttributeScore20),
                Roles(summary.OutOfPossession, r => r.AttributeScore20)));
        }

        var attributes = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var name in FMScoring.ScoringAttributes.Names)
            if (IxreVia.Application.Squad.SquadScoring.ReadInt(row, name) is { } value)
                attributes[name] = value;

        return new SquadPerspectiveScoresDto(perspective.CurrentAbility, perspective.IsProjected, attributes, positions);
    }

    /// <summary>A phase's role scores keyed by role id; a role met twice keeps its first score.</summary>
    private static IReadOnlyDictionary<string, double> Roles(IEnumerable<SuitabilityResult> results, Func<SuitabilityResult, double> score)
    {
        var roles = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var result in results)
            roles.TryAdd(result.RoleId, Math.Round(score(result), 1));
        return roles;
    }
}
