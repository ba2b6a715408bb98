namespace IxreVia.Contracts.Import;

/// <summary>
/// The club a save is being read for: the one the human manager's game is created
/// with.
/// </summary>
/// <param name="ClubId">Club id as the save records it - e.g. 154764</param>
/// <param name="ManagerName">The game's own name for the human manager</param>
/// <param name="ClubName">The game's own name for the club - e.g. "Napoli"</param>
/// <param name="Reputation">
/// The club's reputation where the game currently has it, or null when it is not known.
/// </param>
/// <param name="ReputationIsSuspect">
/// True when the reputation read for the club cannot be trusted.
/// </param>
/// <param name="MaxWagePerWeek">
/// The club's maximum weekly wage bill in whole currency units per week. Null when the
/// club record cannot be read.
/// </param>
/// <param name="SquadSize">The number of players in the club's squad.</param>
public sealed record ManagedClub(
    uint ClubId,
    string ManagerName,
    string ClubName,
    int? Reputation,
    bool ReputationIsSuspect,
    int? MaxWagePerWeek,
    int SquadSize
)
{
    /// <summary>
    /// Human managers whose game is a one-club management in this save's roster.
    /// </summary>
    public int HumanManagerCount { get; init; } = 1;

    /// <summary>
    /// This game's 1-based position among those.
    /// </summary>
    public int HumanManagerIndex { get; init; }

    /// <summary>
    /// True when the roster holds more than one human manager.
    /// </summary>
    public bool IsOneOfSeveral => HumanManagerCount > 1;

    /// <summary>
    /// The reputation the game currently has - or null when it is unknown OR when the
    /// reading is suspect. A suspect read has the same effect as an unknown one:
    /// "reputation is unknown" is the truth, not "reputation low".
    /// </summary>
    public int? TrustedReputation => ReputationIsSuspect ? null : Reputation;
}
