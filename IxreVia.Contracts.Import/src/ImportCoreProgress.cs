using System.Collections.Generic;

namespace IxreVia.Contracts.Import;

/// <summary>Streaming progress event emitted during an import.</summary>
public sealed record ImportCoreProgress(string Stage, long Done, long Total, double ElapsedSeconds, string? Detail = null);

/// <summary>Terminal failure reported by an import.</summary>
public sealed record ImportCoreError(string Kind, string Message);

/// <summary>Emitted after a save is indexed.</summary>
public sealed record ImportCoreIndexed(string DatabasePath, double Seconds);

/// <summary>Emitted after the dat cache for the save is written (or confirmed present).</summary>
public sealed record ImportCoreDatCache(string Path, long Bytes, int Players, bool Built);

/// <summary>Terminal success report: the export file(s) are on disk.</summary>
public sealed record ImportCoreExported(string Path, long Bytes, int PlayerCount,
    string? CompressedPath = null, long? CompressedBytes = null, string? CompressedSha256 = null,
    IReadOnlyDictionary<string, string>? Meta = null,
    IReadOnlyList<string>? OmittedTables = null, IReadOnlyList<string>? OmittedSeasons = null);
