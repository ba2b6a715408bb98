namespace FMPlayerDb.Decode;

/// <summary>
/// The save a decode applies, as the career file records it in meta.
/// </summary>
/// <param name="Name">The save's name.</param>
/// <param name="Path">Where the save file is.</param>
/// <param name="ClientDbFileName">The client database the save was read against, or null when none was at hand.</param>
/// <param name="ClientNote">How that client database was chosen, or why there was none.</param>
/// <param name="AppliedUtc">When the decode ran.</param>
public sealed record SaveSource(string Name, string Path, string? ClientDbFileName, string ClientNote, DateTime AppliedUtc);

/// <summary>What a save decode writes beyond the players' own values.</summary>
/// <param name="NameIds">Write the save's name-block ids, which the holder rule compares.</param>
/// <param name="ShippedIdentity">Mark a shipped uid the save shows as someone else as a newgen.</param>
public sealed record SaveDecodeOptions(bool NameIds, bool ShippedIdentity)
{
    /// <summary>An upload: the build of a career file that ingest then resolves holders over.</summary>
    public static SaveDecodeOptions Upload { get; } = new(NameIds: true, ShippedIdentity: true);
}

/// <summary>What a save decode did.</summary>
/// <param name="Records">Live player records the save held.</param>
/// <param name="Resolved">Records that resolved to a player's uid and were applied.</param>
/// <param name="Added">Players the save holds that the shipped database does not.</param>
/// <param name="Dropped">Shipped players the save did not load, removed from the layer.</param>
/// <param name="BiosLocated">Players whose biography the save gave.</param>
public sealed record SaveDecodeResult(int Records, int Resolved, int Added, int Dropped, int BiosLocated);
