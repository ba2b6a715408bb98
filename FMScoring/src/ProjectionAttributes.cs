using System.Reflection;

namespace FMScoring;

/// <summary>
/// The attributes a projection carries and the names that table is stored under, in canonical
/// order.
/// </summary>
public static class ProjectionAttributes
{
    /// <summary>Canonical column order; the projection endpoint returns each row in this order.</summary>
    public static IReadOnlyList<FMTools.Projection.AttributeType> Types { get; } = Enum.GetValues<FMTools.Projection.AttributeType>();

    /// <summary>The on-disk column names, in <see cref="Types"/> order.</summary>
    public static IReadOnlyList<string> Names { get; } = Types.Select(type => type.ToString()).ToArray();

    /// <summary>
    /// The model's developing attributes, in <see cref="Types"/> order — those
    /// <see cref="FMTools.Projection.AttributeGrowth.Develops"/> accepts.
    /// </summary>
    public static IReadOnlyList<FMTools.Projection.AttributeType> DevelopingTypes { get; } =
        Types.Where(FMTools.Projection.AttributeGrowth.Develops).ToArray();

    /// <summary>
    /// The names of the attributes the model develops.
    /// </summary>
    public static IReadOnlyList<string> Developing { get; } = DevelopingTypes.Select(type => type.ToString()).ToArray();

    /// <summary>
    /// The projection's attribute columns in <see cref="Types"/> order, followed by the scoring inputs
    /// the projection does not carry.
    /// </summary>
    public static IReadOnlyList<string> InputColumns { get; } = BuildInputColumns();

    /// <summary>
    /// The engine attribute behind each scoring input, in <see cref="ScoringAttributes.Names"/> order;
    /// null where the two enums do not correspond name-for-name.
    /// </summary>
    public static IReadOnlyList<FMTools.Projection.AttributeType?> ScoringTypes { get; } = BuildScoringTypes();

    /// <summary>
    /// The index of each scoring input in <see cref="InputColumns"/>, by name.
    /// </summary>
    public static IReadOnlyList<int> ScoringInputs { get; } = BuildScoringInputs();

    /// <summary>
    /// Names is read here, so this property must be declared after Names, because static
    /// initializers run in declaration order.
    /// </summary>
    private static List<string> BuildInputColumns()
    {
        // Every projected attribute must have an int column on the player row.
        var intColumns = typeof(IxreVia.Contracts.PlayerRow)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.PropertyType == typeof(int))
            .Select(property => property.Name)
            .ToHashSet(StringComparer.Ordinal);
        var missing = Names.Where(name => !intColumns.Contains(name)).ToArray();
        if (missing.Length != 0)
        {
            // An exception thrown from a static initializer surfaces as a
            // TypeInitializationException on first use of the class. Every later use fails the
            // same way.
            throw new InvalidOperationException(
                $"The projection engine knows attributes the player database has no int column for: {string.Join(", ", missing)}. "
                + $"{nameof(FMTools.Projection.AttributeType)} and {nameof(IxreVia.Contracts.PlayerRow)} have drifted apart.");
        }

        // Start from the projected attributes.
        var columns = new List<string>(Names);
        // Keys are compared ordinally, so a scoring name differing only in case becomes its own
        // appended column.
        var indexByName = new Dictionary<string, int>(Names.Count, StringComparer.Ordinal);
        for (var index = 0; index < Names.Count; index++)
        {
            indexByName[Names[index]] = index;
        }

        // Scoring inputs the projection lacks are appended after them.
        foreach (var name in ScoringAttributes.Names)
        {
            // A scoring input already among the projected attributes reuses that column and is not
            // duplicated.
            if (!indexByName.ContainsKey(name))
            {
                indexByName[name] = columns.Count;
                columns.Add(name);
            }
        }

        return columns;
    }

    /// <summary>
    /// Enum.TryParse is case-sensitive here, so only exact name matches map to an engine attribute.
    /// </summary>
    private static FMTools.Projection.AttributeType?[] BuildScoringTypes()
        => ScoringAttributes.Names
            .Select(name => Enum.TryParse<FMTools.Projection.AttributeType>(name, out var type) ? type : (FMTools.Projection.AttributeType?)null)
            .ToArray();

    private static int[] BuildScoringInputs()
    {
        // InputColumns is read here, so ScoringInputs must stay declared after it.
        var indexByName = new Dictionary<string, int>(InputColumns.Count, StringComparer.Ordinal);
        for (var index = 0; index < InputColumns.Count; index++)
            indexByName[InputColumns[index]] = index;

        // Every scoring name was either already a projected column or appended by
        // BuildInputColumns, so this lookup always finds its key.
        return ScoringAttributes.Names.Select(name => indexByName[name]).ToArray();
    }
}
