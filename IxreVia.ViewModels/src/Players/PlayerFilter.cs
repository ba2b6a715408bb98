/*
 * Holds player-search filter settings: an attribute range that counts as active once either bound
 * is given, a dedicated filter choice, and the three fixed newgen choices mapped to a nullable
 * flag.
 */
namespace IxreVia.ViewModels.Players;

/// <summary>One attribute's value range.</summary>
public sealed class AttributeFilterRow(PlayerColumn column) {
    public PlayerColumn Column { get; set; } = column;
    public int? Min { get; set; }
    public int? Max { get; set; }
    /// <summary>
    /// A row with only one bound, say Min 12 and Max null, still counts as set.
    /// </summary>
    public bool IsSet => Min is not null || Max is not null;
}

public sealed record DedicatedFilterChoice(string Key, string Label, string Tooltip, bool AtPosition);

/// <summary>Filter choices for newgen players.</summary>
public static class NewgenFilterOptions {
    public const string All = "All players";
    public const string NotNewgens = "Not newgens";
    public const string NewgensOnly = "Newgens only";
    public static IReadOnlyList<string> Options { get; } = [All, NotNewgens, NewgensOnly];

    /// <summary>The choice a new search starts from: every player.</summary>
    public const string Default = All;

    /// <summary>
    /// Unrecognised text falls through to null, the same as All.
    /// </summary>
    public static bool? ToFilter(string option) => option switch {
        NotNewgens => false,
        NewgensOnly => true,
        _ => null,
    };
}
