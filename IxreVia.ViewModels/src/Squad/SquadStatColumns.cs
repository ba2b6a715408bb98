namespace IxreVia.ViewModels.Squad;

using IxreVia.Contracts;
using IxreVia.ViewModels.Players;

/// <summary>One column the player moves between the available and shown lists. Header is the compact text the column shows.</summary>
public sealed record SquadStatColumn(string Key, string Name, string Header, double Width, string? Group = null)
{
    /// <summary>Key prefix marking a column as a player attribute.</summary>
    public const string AttributePrefix = "attr:";

    /// <summary>Whether the column reads a player attribute rather than a stat on the shortlist row.</summary>
    public bool IsAttribute => Group is not null;

    /// <summary>
    /// The attribute this column reads. Null for the fixed columns, which read the shortlist row
    /// directly instead.
    /// </summary>
    public string? AttributeProperty => Key.StartsWith(AttributePrefix, StringComparison.Ordinal)
        ? Key[AttributePrefix.Length..]
        : null;
}

/// <summary>The two columns one perspective shows, side by side.</summary>
public sealed record SquadStatColumnPair(SquadStatColumn First, SquadStatColumn Second);

/// <summary>The chosen column pairs: one for the panels, one for the transfers view.</summary>
public sealed record SquadColumnChoice(SquadStatColumnPair Panels, SquadStatColumnPair Transfers);

/// <summary>The squad's columns, one per stat. A player moves each between the available and the shown lists.</summary>
public static class SquadStatColumns
{
    /// <summary>
    /// Key of the best role fit column in the general set. Fixed columns only; attribute keys carry a prefix.
    /// </summary>
    public const string PositionScore = "posScore";

    /// <summary>Key of the role fit column in the general set. See <see cref="PositionScore" />.</summary>
    public const string RoleScore = "roleScore";

    /// <summary>Key of the effective ability column in the general set. See <see cref="PositionScore" />.</summary>
    public const string EffectiveCa = "effectiveCa";

    /// <summary>Key of the effective ability if familiar column in the general set. See <see cref="PositionScore" />.</summary>
    public const string EffectiveCaIfFamiliar = "effectiveCaIfFamiliar";

    /// <summary>Key of the peak effective ability column in the general set. See <see cref="PositionScore" />.</summary>
    public const string PeakEffectiveCa = "peakEffectiveCa";

    /// <summary>Key of the current ability column in the general set. See <see cref="PositionScore" />.</summary>
    public const string CurrentAbility = "ca";

    /// <summary>Key of the potential ability column in the general set. See <see cref="PositionScore" />.</summary>
    public const string PotentialAbility = "pa";

    /// <summary>Key of the development score column in the general set. See <see cref="PositionScore" />.</summary>
    public const string Development = "development";

    /// <summary>Key of the agreed playing time column in the general set. See <see cref="PositionScore" />.</summary>
    public const string PlayingTime = "playingTime";

    /// <summary>Key of the contract years column in the general set. See <see cref="PositionScore" />.</summary>
    public const string ContractYears = "contractYears";

    /// <summary>Key of the age column in the transfer-only set. See <see cref="PositionScore" />.</summary>
    public const string Age = "age";

    /// <summary>Key of the asking price column in the transfer-only set. See <see cref="PositionScore" />.</summary>
    public const string AskingPrice = "askingPrice";

    /// <summary>
    /// The match-engine column a shortlist saved by an older build still records. It is read as the
    /// effective ability column, so the old pair still resolves.
    /// </summary>
    private const string LegacyMatchEngine = "matchEngine";

    /// <summary>Heading of the hidden attributes' group.</summary>
    public const string HiddenGroup = "Hidden";

    /// <summary>
    /// Shared width of the short numeric columns: CA, PA, development, age and every attribute
    /// column.
    /// </summary>
    private const double NarrowWidth = 26;

    /// <summary>The available column a saved shortlist recorded for the player, or null when it is gone.</summary>
    public static SquadStatColumn? Find(string? key)
    {
        // An older saved key is renamed before lookup, so a pair saved as matchEngine comes back
        // as the effective CA column instead of null.
        if (key == LegacyMatchEngine) key = EffectiveCa;
        // A null key, or one no longer in All (for example an attribute that PlayerColumns has
        // dropped), gives null.
        return key is not null && ByKey.TryGetValue(key, out var column) ? column : null;
    }

    /// <summary>
    /// Whether the column's figure is shown under <paramref name="figures" />. The ability columns wait
    /// on the ability figure; an attribute column on its own property's.
    /// </summary>
    public static bool Shows(SquadStatColumn column, FigureFormat figures)
    {
        // Both arguments are required. A null throws ArgumentNullException before any figure is
        // read.
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(figures);

        // The pattern binds before &&, so only CA and PA depend on the ability figure. Every other
        // fixed column has no attribute property and falls through to true below.
        if (column.Key is CurrentAbility or PotentialAbility && !figures.ShowsAbility)
            return false;

        // An attribute column shows only when its own figure is on.
        return column.AttributeProperty is not { } property || figures.ShowsPlayerProperty(property);
    }

    /// <summary>
    /// The fixed columns a player moves between: the suitability scores, the ability numbers, the
    /// development score, and the contract terms.
    /// </summary>
    public static IReadOnlyList<SquadStatColumn> General { get; } = new SquadStatColumn[]
    {
        new(PositionScore, "Best role fit at the position", "Best", 30),
        new(RoleScore, "Role fit", "Fit", 30),
        new(EffectiveCa, "Effective CA", "Eff CA", 34),
        new(PeakEffectiveCa, "Peak effective CA", "Peak", 34),
        new(EffectiveCaIfFamiliar, "Effective CA if familiar", "If fam", 34),
        new(CurrentAbility, "Current ability", "CA", NarrowWidth),
        new(PotentialAbility, "Potential ability", "PA", NarrowWidth),
        new(Development, "Development score", "Dev", NarrowWidth),
        new(PlayingTime, "Agreed playing time", "Time", 56),
        new(ContractYears, "Contract years until end", "Yrs", 30),
    };

    /// <summary>
    /// The player's attributes, under their own group headings in the same order the player grid shows
    /// them. Each column reads the attribute through <see cref="SquadStatColumn.Key" />'s prefix.
    /// </summary>
    public static IReadOnlyList<(string Name, IReadOnlyList<SquadStatColumn> Columns)> AttributeGroups { get; } =
        new[]
        {
            (PlayerColumnGroup.Technical, "Technical"),
            (PlayerColumnGroup.SetPieces, "Set pieces"),
            (PlayerColumnGroup.Mental, "Mental"),
            (PlayerColumnGroup.Physical, "Physical"),
            (PlayerColumnGroup.Goalkeeping, "Goalkeeping"),
            (PlayerColumnGroup.Hidden, HiddenGroup),
        }.Select(g => (
            g.Item2,
            (IReadOnlyList<SquadStatColumn>)PlayerColumns.All
                .Where(c => c.Group == g.Item1)
                .Select(c => new SquadStatColumn(SquadStatColumn.AttributePrefix + c.Property, c.Name, c.Header, NarrowWidth,
                    g.Item2))
                .ToList())).ToList();

    /// <summary>Age and the club's asking price, the transfer view's terms.</summary>
    public static IReadOnlyList<SquadStatColumn> TransferOnly { get; } = new SquadStatColumn[]
    {
        new(Age, "Age", "Age", NarrowWidth),
        new(AskingPrice, "Asking price", "Price", 56),
    };

    /// <summary>Every column the player can choose between.</summary>
    public static IReadOnlyList<SquadStatColumn> All { get; } = TransferOnly
        .Concat(General)
        .Concat(AttributeGroups.SelectMany(g => g.Columns))
        .ToList();

    /// <summary>
    /// Static initializers run in text order. ByKey must stay below All, and Default and
    /// TransferDefault below ByKey, or they read null and the type fails to initialize.
    /// ToDictionary throws on a repeated key, so every key across the transfer, general and
    /// attribute sets must be unique. The attr: prefix keeps attribute keys apart from the fixed
    /// ones.
    /// </summary>
    private static readonly Dictionary<string, SquadStatColumn> ByKey = All.ToDictionary(c => c.Key);

    /// <summary>The Planner's default pair: role fit and the effective ability that goes with it.</summary>
    public static SquadStatColumnPair Default { get; } = new(ByKey[RoleScore], ByKey[EffectiveCa]);

    /// <summary>The transfer perspective's default pair: age and asking price.</summary>
    public static SquadStatColumnPair TransferDefault { get; } = new(ByKey[Age], ByKey[AskingPrice]);
}
