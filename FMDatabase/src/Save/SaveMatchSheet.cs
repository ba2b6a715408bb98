namespace FMDatabase.Save;

/// One save match's sheet for a team: the two sides and the player records of the requested side.
/// <param name="Id">The match's id in the save.</param>
/// <param name="Season">The season the match is filed under.</param>
/// <param name="CompetitionId">The save database's competition id, or null when the match header carries none.</param>
/// <param name="Home">The home side's save-database team id.</param>
/// <param name="Away">The away side's save-database team id.</param>
/// <param name="Players">The requested side's player records in file order. Players who did not play carry no
/// rating or minutes.</param>
public sealed record SaveMatchSheet(uint Id, int Season, uint? CompetitionId, uint Home, uint Away,
    IReadOnlyList<SaveMatchPlayer> Players);
