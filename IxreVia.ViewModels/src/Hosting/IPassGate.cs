namespace IxreVia.ViewModels.Hosting;

/// <summary>Which features the user's pass allows; the host app checks and asks.</summary>
public interface IPassGate
{
    /// <summary>Whether the pass allows <paramref name="feature"/> now.</summary>
    bool Has(string feature);

    /// <summary>Asks the user for the pass where it is missing; true when the feature is allowed afterwards.</summary>
    Task<bool> EnsureAsync(string feature);
}
