using FMPlayerDb.Ingest.Holders;

namespace FMPlayerDb.Ingest;

/// <summary>
/// Everything a save-ingest worker needs beyond the save path itself - all of it supplied
/// by the host, which owns the track, the manifest and the working directory. There is no
/// settings loader here: the chain gives the host the value, the host gives the worker the
/// path.
/// </summary>
/// <param name="CareerId">the save's career - what the capture is cloned under and dated against</param>
/// <param name="GameDate">the bundle's date; the capture's entropy, unless asked otherwise</param>
/// <param name="Holders">the general track holders, already localised - see
/// <see cref="CaptureCallbacks.InitialHolders"/> for why this is the right one rather than a
/// resolution the worker makes</param>
/// <param name="PriorPath">the discovery file to extend in place of a fresh one, or
/// <c>null</c> for none; a fresh file is written next to the inspector's own, which is the
/// bundle import's default</param>
public sealed record IngestOptions(
    uint CareerId,
    DateOnly GameDate,
    IReadOnlyList<PlayerHolder> Holders,
    string? PriorPath
);
