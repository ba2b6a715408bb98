using IxreVia.Application.Legends;

namespace FMDbApp.Services;

/// <summary>
/// The built-in legends, by name. The portrait folder is `data/legends/portraits`, shipped with the app.
/// </summary>
public sealed class LegendStore
{
    /// <summary>
    /// Resolved against the app's base directory, not the working directory.
    /// </summary>
    public static string PortraitFolder
        => Path.Combine(AppContext.BaseDirectory, "data", "legends", "portraits");

    private IReadOnlyDictionary<string, LegendCandidate> _legends
        = new Dictionary<string, LegendCandidate>(StringComparer.OrdinalIgnoreCase);

    public void Set(IEnumerable<LegendCandidate> legends)
    {
        ArgumentNullException.ThrowIfNull(legends);
        // Names that differ only by case collapse into one entry, and the first legend with that
        // name is kept.
        _legends = legends
            .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The named legend, or null.
    /// </summary>
    public LegendCandidate? Get(string name)
        => string.IsNullOrWhiteSpace(name) ? null : _legends.GetValueOrDefault(name);

    public string? PortraitPath(LegendCandidate legend)
    {
        var path = LegendProfile.PortraitPath(PortraitFolder, legend);
        // Returns null when there is no path or no file, so callers only ever get a portrait that
        // exists.
        return path is not null && File.Exists(path) ? path : null;
    }
}
