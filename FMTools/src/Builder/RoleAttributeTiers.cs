/*
 * Reads a role's primary, secondary and tertiary attribute names. Names that parse as
 * AttributeType go into per-tier lists and into one attribute-to-tier map; names that don't parse
 * are listed separately. Score20 collects each tier's positively rated values and passes them to
 * RoleScoreFormula.Combine with the given profile or the baseline one. An attribute outside every
 * tier reads as Background.
 */
using FMTools.Models;
using FMTools.Models.Attributes;
using FMTools.Projection;
using FMTools.Suitability;

namespace FMTools.Builder;

public enum RoleTier
{
    Background,
    Tertiary,
    Secondary,
    Primary,
}

public sealed class RoleAttributeTiers
{
    private readonly Dictionary<AttributeType, RoleTier> _tiers = [];

    public RoleAttributeTiers(Role role)
    {
        // Tiers are added lowest first, so an attribute named in several tiers ends with its
        // highest one in the map. For example, Pace listed as both tertiary and primary reads as
        // Primary, though it stays in both tier lists.
        Add(role.TertiaryAttributes, RoleTier.Tertiary);
        Add(role.SecondaryAttributes, RoleTier.Secondary);
        Add(role.PrimaryAttributes, RoleTier.Primary);

        Primary = Parse(role.PrimaryAttributes);
        Secondary = Parse(role.SecondaryAttributes);
        Tertiary = Parse(role.TertiaryAttributes);
        Unrecognised = role.PrimaryAttributes
            .Concat(role.SecondaryAttributes)
            .Concat(role.TertiaryAttributes)
            .Where(name => !Enum.TryParse<AttributeType>(name, out _))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<AttributeType> Primary { get; }
    public IReadOnlyList<AttributeType> Secondary { get; }
    public IReadOnlyList<AttributeType> Tertiary { get; }
    public IReadOnlyList<string> Unrecognised { get; }

    public RoleTier Of(AttributeType attribute)
        => _tiers.GetValueOrDefault(attribute, RoleTier.Background);

    public IReadOnlyList<AttributeType> Members(RoleTier tier)
        => _tiers.Where(pair => pair.Value == tier).Select(pair => pair.Key).OrderBy(a => a).ToArray();

    public double Score20(IReadOnlyDictionary<AttributeType, int> attributes, SuitabilityScoringProfile? profile = null)
    {
        // Each buffer is sized to its whole tier. Gather fills only the leading slots with values
        // above zero and returns that slice, so missing or zero attributes are left out rather
        // than counted as zero.
        Span<double> primary = stackalloc double[Primary.Count];
        Span<double> secondary = stackalloc double[Secondary.Count];
        Span<double> tertiary = stackalloc double[Tertiary.Count];
        return RoleScoreFormula.Combine(
            Gather(attributes, Primary, primary),
            Gather(attributes, Secondary, secondary),
            Gather(attributes, Tertiary, tertiary),
            profile ?? SuitabilityScoringProfile.Baseline).Score20;
    }

    /// <summary>
    /// Absent keys read as 0, so only primary attributes rated above zero are counted.
    /// </summary>
    public int RatedPrimaryCount(IReadOnlyDictionary<AttributeType, int> attributes)
        => Primary.Count(attribute => attributes.GetValueOrDefault(attribute) > 0);

    private static ReadOnlySpan<double> Gather(IReadOnlyDictionary<AttributeType, int> attributes, IReadOnlyList<AttributeType> members, Span<double> into)
    {
        var count = 0;
        foreach (var attribute in members)
            if (attributes.TryGetValue(attribute, out var value) && value > 0)
                into[count++] = value;
        return into[..count];
    }

    private void Add(string[] names, RoleTier tier)
    {
        foreach (var name in names)
            if (Enum.TryParse(name, out AttributeType attribute))
                _tiers[attribute] = tier;
    }

    /// <summary>
    /// Duplicate names are dropped before parsing and unparsable names are skipped, keeping
    /// first-seen order; Enum.TryParse here is case-sensitive.
    /// </summary>
    private static AttributeType[] Parse(string[] names)
        => names.Distinct(StringComparer.Ordinal).Select(name => Enum.TryParse(name, out AttributeType attribute) ? attribute : (AttributeType?)null).Where(attribute => attribute.HasValue).Select(attribute => attribute!.Value).ToArray();
}
