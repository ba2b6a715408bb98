namespace IxreVia.Contracts.Shortlists;

/// <summary>
/// A shortlist as read from the save: its name, the ids of the players on it, and how many of its entries
/// were left unresolved.
/// </summary>
public sealed record SaveShortlistDto(string Name, IReadOnlyList<long> PlayerIds, int Unresolved = 0);
