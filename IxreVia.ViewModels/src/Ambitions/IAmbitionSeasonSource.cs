namespace IxreVia.ViewModels.Ambitions;

/// <summary>The current season's facts for the ambitions (league standing, cup runs); the host app reads them.</summary>
public interface IAmbitionSeasonSource
{
    /// <summary>The facts as the save shows them now, or null when there is no save to read.</summary>
    Task<AmbitionSeasonFacts?> ReadAsync(CancellationToken ct = default);
}
