namespace IxreVia.Contracts.Import;

/// <summary>
/// The view arrangement that decides what the player grid shows.
/// </summary>
/// <remarks>
/// Values are strings rather than an enum: they are what goes into the meta table and out to
/// the user as they appear here.
/// </remarks>
public static class PlayerDbLayers
{
    /// <summary>Meta key both sides read and write.</summary>
    public const string Key = "Layer";

    /// <summary>The base database only, without save overrides.</summary>
    public const string BaseOnly = "1 (base database only, no save overrides)";

    /// <summary>
    /// Like BaseOnly, this text is stored and shown as is, so editing it orphans meta rows that
    /// already hold the old text.
    /// </summary>
    public const string Career = "1+2+3 (shipped database, career changeset and live save state)";

    /// <summary>
    /// BaseOnly comes first.
    /// </summary>
    public static readonly string[] All = [BaseOnly, Career];
}
