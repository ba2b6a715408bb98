namespace IxreVia.Contracts.Import;

/// <summary>
/// The <c>database_versions.name = 'players'</c> version
/// <see cref="IGameFiles.ImportSquadAsync"/> and
/// <see cref="IGameFiles.ReadLatestSquadSafetyAsync"/> both expect, as a single constant.
/// </summary>
public static class PlayerDbSchemaVersion
{
    /// <summary>The version the reader expects.</summary>
    public const string Current = "2";
}
