namespace FMDatabase.Save;

/// The national team keys of one save.
/// <param name="NationByKey">Key → nation id, for keys that name a national team.</param>
/// <param name="SeniorKeys">Keys of senior national teams.</param>
/// <param name="Records">The number of records read.</param>
public sealed record SaveNationTeams(
        IReadOnlyDictionary<uint, int> NationByKey,
        IReadOnlySet<uint> SeniorKeys,
        int Records)
{
    /// No national team keys.
    public static SaveNationTeams Empty { get; } = new(
        new Dictionary<uint, int>(),
        new HashSet<uint>(),
        0);
}
