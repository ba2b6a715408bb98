using IxreVia.Contracts.Squad;

namespace IxreVia.Contracts;

/// <summary>
/// The star table non-cheat mode draws effective CA against: per position, the managed club's league
/// scale where the league has enough clubs reporting that position, the fixed scale otherwise.
/// </summary>
public sealed class LeagueStars
{
    private readonly IReadOnlyDictionary<string, StarScale> _scales;

    private LeagueStars(IReadOnlyDictionary<string, StarScale> scales, string? divisionName)
    {
        _scales = scales;
        DivisionName = divisionName;
    }

    /// <summary>No league read: every position on the fixed scale.</summary>
    public static LeagueStars None { get; } = new(new Dictionary<string, StarScale>(StringComparer.Ordinal), null);

    /// <summary>The league's own scales, position by position.</summary>
    public static LeagueStars From(LeagueEffectiveCaDto league)
    {
        ArgumentNullException.ThrowIfNull(league);
        return new(StarScale.FromLeague(league), league.DivisionName);
    }

    /// <summary>The division the scales were read from; null for <see cref="None"/>.</summary>
    public string? DivisionName { get; }

    /// <summary>The scale a position is drawn on.</summary>
    public StarScale ScaleFor(string positionKey) =>
        _scales.TryGetValue(positionKey ?? string.Empty, out var scale) ? scale : StarScale.Fixed;

    /// <summary>The stars an effective CA reads at a position.</summary>
    public double Stars(string positionKey, double effectiveCa) => ScaleFor(positionKey).Stars(effectiveCa);

    /// <summary>What the stars at a position are measured against, for a caption.</summary>
    public string Against(string positionKey) => ScaleFor(positionKey).IsLeague
        ? $"against the best player each club in {(string.IsNullOrWhiteSpace(DivisionName) ? "your league" : DivisionName)} has here"
        : "on the fixed scale";
}
