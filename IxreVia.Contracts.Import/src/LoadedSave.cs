namespace IxreVia.Contracts.Import;

/// <summary>
/// One save, fully read: the notification, the substance, the squads, the trophies, the
/// detailed stats and attribute snapshot, the club the save is being read for, what the
/// retention pass kept, and the client database the detailed-stat named mappings were
/// found through - everything a renderer displays for it.
/// </summary>
/// <param name="GameDate">
/// The game calendar's current day for this save, or null when it is not known.
/// </param>
/// <param name="ClientDb">
/// The client database the player-detail mappings were read through and why it was the
/// one. Null when that part did not run.
/// </param>
public sealed record LoadedSave(
    string DatabasePath,
    string SaveName,
    SaveApplyResult Result,
    DateOnly? GameDate,
    SaveHeader Header,
    SaveSquadImportResult Squads,
    SaveManagerTrophyImportResult Trophies,
    DetailedStatsImportResult? DetailedStats = null,
    PlayerAttributeSnapshotResult? AttributeSnapshot = null,
    ManagedClub? ManagedClub = null,
    LocatorRetentionResult? Retention = null,
    ClientDbChoice? ClientDb = null
);

/// <summary>
/// Which client database file the player-detail mappings were read through and why.
/// </summary>
/// <param name="Path">The database file that was chosen</param>
/// <param name="Note">What the choice rests on.</param>
public sealed record ClientDbChoice(string Path, string Note);

/// <summary>
/// What the retention pass kept from a previous import of the same save path:
/// everything the new save's own database could not locate.
/// </summary>
public sealed record LocatorRetentionResult(
    int Wages,
    int ContractTerms,
    int ContractJoinDates,
    int Personalities,
    int Clubs,
    int NewgenIdentityRows,
    string? Skipped = null
)
{
    /// <summary>
    /// A result for a retention pass that was not run, with the reason why.
    /// </summary>
    public static LocatorRetentionResult SkippedBecause(string reason) => new(0, 0, 0, 0, 0, 0, reason);

    /// <summary>
    /// Sum of the six kept-row counts, e.g. 12 wages plus 3 personalities and nothing else gives
    /// 15. Describe reads zero here as "the new save re-located everything", but only after
    /// checking Skipped first. That order matters because SkippedBecause also yields zero counts,
    /// so a pass that never ran would otherwise read as a full re-location.
    /// </summary>
    public int TotalRows =>
        Wages + ContractTerms + ContractJoinDates + Personalities + Clubs + NewgenIdentityRows;

    /// <summary>
    /// One sentence on what was kept - or on why nothing was.
    /// </summary>
    public string Describe() =>
        Skipped is not null
            ? $"retained nothing from the replaced file ({Skipped})"
            : TotalRows is not 0
                ? $"retained {Wages:N0} wages, {ContractTerms:N0} contract terms, {ContractJoinDates:N0} join dates, {Personalities:N0} personalities, {Clubs:N0} club placements and {NewgenIdentityRows:N0} newgen identity fields " +
                  $"the new save could not re-locate"
                : "the new save re-located everything the replaced file knew";
}
