using IxreVia.Contracts.Import;

namespace FMPlayerDb;

/// <summary>
/// Pairs the shortlist outcome with two counts, Added and NotInSave.
/// </summary>
public sealed record MergeResult(ShortlistResult Result, int Added, int NotInSave);
