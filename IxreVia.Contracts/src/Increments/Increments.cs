/*
 * Defines the records exchanged when a save increment is uploaded: a manifest describing the
 * snapshot, declarations of each part with its size and SHA-256 text, and the replies for the
 * upload and its acceptance. LayerFormats holds the two recognised layer format names and matches
 * them without regard to case.
 */
namespace IxreVia.Contracts.Increments;

/// <summary>Manifest describing the save snapshot sent with an increment.</summary>
public sealed record IncrementManifest(
    uint CareerId,
    string SaveName,
    int GameDatabaseVersion,
    string SchemaVersion,
    DateOnly? SaveGameDate,
    DateTime SaveStampUtc,
    long ManagedClubId,
    string ManagedClubName,
    int PlayerCount,
    string CompanionVersion,
    string BaseLayerSha256,
    long BaseLayerBytes,
    string Compression = "zstd",
    string LayerFormat = LayerFormats.Sqlite,
    int LayerContract = 0);

/// <summary>
/// Identifies the shape of the base layer archive. An empty value is treated as known.
/// </summary>
public static class LayerFormats
{
    public const string Sqlite = "sqlite";
    public const string Arrow = "arrow";

    /// <summary>
    /// Null or whitespace-only also counts as known, and a value such as "ARROW" matches too.
    /// </summary>
    public static bool IsKnown(string format) =>
        string.IsNullOrWhiteSpace(format)
        || string.Equals(format, Sqlite, StringComparison.OrdinalIgnoreCase)
        || string.Equals(format, Arrow, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike IsKnown, a null or blank format returns false here, so a blank format is known but
    /// not Arrow.
    /// </summary>
    public static bool IsArrow(string format) => string.Equals(format, Arrow, StringComparison.OrdinalIgnoreCase);
}

public sealed record IncrementAcceptedDto(Guid CareerId, Guid IncrementId, string Message);

public sealed record IncrementUploadRequest(
    IncrementManifest Manifest,
    IReadOnlyList<IncrementPartDeclaration> Parts);

public sealed record IncrementPartDeclaration(string Name, long Bytes, string Sha256);

public sealed record IncrementUploadDto(
    Guid UploadId,
    DateTime ExpiresUtc,
    IReadOnlyList<IncrementPartTarget> Parts);
