using IxreVia.ViewModels.Players;

namespace IxreVia.ViewModels.Squad;

/// <summary>
/// The two in‑app target lists a squad slot can be marked against: one for the senior squad ("Now") and one for the youth set‑up ("Youth").
///</summary>
public sealed record SquadTargetLists(IReadOnlySet<long> Now, IReadOnlySet<long> Youth, IReadOnlyDictionary<long, string>? Labels = null, Func<long, string>? NameOf = null)
{
    /// <summary>
    /// The list name a targeted player is filed under in FM.
    ///</summary>
    public const string ListName = "Backroom Targets";

    /// <summary>
    /// Every targeted player at the senior level.
    ///</summary>
    public IReadOnlySet<long> Now { get; init; } = Now;

    /// <summary>
    /// Every targeted player at the youth level.
    ///</summary>
    public IReadOnlySet<long> Youth { get; init; } = Youth;

    /// <summary>
    /// Names given to individual players, by uid.
    ///</summary>
    public IReadOnlyDictionary<long, string>? Labels { get; init; } = Labels;

    /// <summary>
    /// Fallback naming for players with no label; Describe calls it only after the label lookup
    /// fails. Null means rows skip straight to the generic text.
    /// </summary>
    public Func<long, string>? NameOf { get; init; } = NameOf;

    /// <summary>
    /// Who a row calls the player: the label for them if there is one, else the name <see cref="NameOf"/> gives, else the generic "A player added to the list in FM".
    ///</summary>
    public string Describe(long uid)
    {
        // A label stored as null, or a null name returned by NameOf, also falls through to the
        // next option, so Describe never returns null.
        return Labels?.GetValueOrDefault(uid) ?? NameOf?.Invoke(uid) ?? "A player added to the list in FM";
    }

    /// <summary>Every uid on the senior list, then every uid on the youth list.</summary>
    public IReadOnlyList<long> All => [.. Now, .. Youth];
}
