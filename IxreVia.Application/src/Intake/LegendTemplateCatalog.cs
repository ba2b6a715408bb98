using System.Text.Json;
using FMTools.Builder;
using IxreVia.Application.Legends;

namespace IxreVia.Application.Intake;

/// <summary>
/// The legends an intake prospect can be built as, read from the app package file
/// <c>legend_players.json</c>: <c>{ "legends": [ { "name", "player": { players columns }, "face": { ... } } ] }</c>.
/// The file is opened on the first lookup and read once.
/// </summary>
public sealed class LegendTemplateCatalog
{
    private static readonly JsonSerializerOptions Options = CreateOptions();

    private readonly Lazy<IReadOnlyDictionary<string, LegendTemplate>> _templates;

    public LegendTemplateCatalog(Func<Task<Stream>> open)
    {
        ArgumentNullException.ThrowIfNull(open);
        _templates = new(() => Read(open), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The legend keyed by this name (any letter case), or null.</summary>
    public LegendTemplate? Find(string? key) =>
        !string.IsNullOrWhiteSpace(key) && _templates.Value.TryGetValue(key.Trim(), out var template) ? template : null;

    /// <summary>A maturity in the words a build's details use.</summary>
    public static string Describe(LegendMaturity maturity) => maturity switch
    {
        LegendMaturity.Late => "late",
        LegendMaturity.Normal => "normal",
        LegendMaturity.Early => "early",
        _ => "very early",
    };

    private static IReadOnlyDictionary<string, LegendTemplate> Read(Func<Task<Stream>> open)
    {
        using var stream = open().GetAwaiter().GetResult();
        var file = JsonSerializer.Deserialize<CatalogFile>(stream, Options);
        var templates = new Dictionary<string, LegendTemplate>(StringComparer.OrdinalIgnoreCase);
        foreach (var template in file?.Legends ?? [])
        {
            // A nameless entry cannot be looked up; the first of two same-named entries wins.
            if (!string.IsNullOrWhiteSpace(template?.Name))
            {
                templates.TryAdd(template.Name.Trim(), template);
            }
        }

        return templates;
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        options.Converters.Add(new NumericBoolJsonConverter());
        return options;
    }

    private sealed record CatalogFile(IReadOnlyList<LegendTemplate>? Legends);
}
