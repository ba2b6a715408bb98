using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Shortlists;

/// <summary>
/// Shortlist changes sent from the pocket, with the career and club they are for.
/// </summary>
public sealed record PocketShortlistSyncRequest(string CareerKey, string ClubName, IReadOnlyList<ShortlistChangeDto> Changes);

/// <summary>What the pocket answers: the lists as they were after every change in the trip, and the ways any of them asked could not be done.</summary>
public sealed record PocketShortlistSyncReply(IReadOnlyList<PocketShortlistDto> Lists, IReadOnlyList<string> Notes);
