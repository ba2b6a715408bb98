namespace IxreVia.Contracts.Import;

/// <summary>
/// What one extraction produced: the file written, its size in bytes, the number of
/// <b>player</b> rows it holds and its meta table.
/// </summary>
/// <remarks><para><b>OmittedTables</b> names any requested table the exported version does not
/// carry; such a table is skipped rather than failing the extraction, so the run report can state
/// what was left out.</para>
/// <para><b>OmittedSeasons</b> is the equivalent note for seasons that were left out of the
/// export.</para></remarks>
public sealed record BaseLayerExport(
    string Path,
    long Bytes,
    int PlayerCount,
    IReadOnlyDictionary<string, string> Meta,
    IReadOnlyList<string>? OmittedTables = null,
    IReadOnlyList<string>? OmittedSeasons = null);
