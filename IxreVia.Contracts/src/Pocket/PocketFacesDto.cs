namespace IxreVia.Contracts.Pocket;

/// <summary>
/// UniqueId matches the subject's UniqueId. System.Text.Json carries Png as base64.
/// </summary>
public sealed record PocketFaceDto(long UniqueId, byte[] Png);

/// <summary>
/// Response for a batch face-render request.
/// </summary>
public sealed record PocketFacesDto(
    bool HasFaces,
    IReadOnlyList<PocketFaceDto> Faces);
