namespace IxreVia.Contracts.Shortlists;

/// <summary>A shortlist about to be put on the pocket: its name and its players, as the stable ids the PC keys its cache on.</summary>
public sealed record PocketShortlistDto(string Name, IReadOnlyList<long> PlayerIds);
