namespace IxreVia.Contracts.Desktop;

// Desktop app <-> web wire DTOs.

/// <summary>Status of a player-face job. <see cref="Bundles"/> lists the
/// bundles as they become available.</summary>
public sealed record FaceJobStatus(
    Guid JobId,
    string State,
    int Total,
    int Drawn,
    IReadOnlyList<FaceBundleLink> Bundles);

/// <summary>
/// Bundles fills in as they become available, so a status can list fewer links than the job will
/// end with.
/// </summary>
public sealed record FaceBundleLink(int Index, Uri Url, int Count);

/// <summary>A bundle of faces drawn for one model.</summary>
public sealed record FaceBundle(string ModelId, IReadOnlyList<FaceDrawItem> Faces);
