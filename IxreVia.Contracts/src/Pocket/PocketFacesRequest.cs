/*
 * Pairs a key with a list of face subjects; MaxPlayers states the per-request limit.
 */
namespace IxreVia.Contracts.Pocket;

public sealed record PocketFacesRequest(
    string Key,
    IReadOnlyList<PocketFaceSubject> Players)
{
    /// <summary>Maximum players per request.</summary>
    public const int MaxPlayers = 30;
}
