namespace FMDatabase.EllaDex;

/// <summary>
/// What an advanced rule governs.
/// </summary>
public enum SquadRuleScope
{
    /// <summary>Named people on a club's registered list -- squad number pairs.</summary>
    Registration,

    /// <summary>Size of a roster -- minimum, maximum.</summary>
    RosterSize,

    /// <summary>Quotas for the current season: loaned-in players, work permits.</summary>
    SeasonQuota,

    /// <summary>Players fit for a match -- the per-division foreign-player limit.</summary>
    Matchday,

    /// <summary>Any other rule.</summary>
    Other,
}

/// <summary>
/// Whose presence a rule measures.
/// </summary>
public enum SquadRuleSubject
{
    /// <summary>A subject that is not recognised.</summary>
    Unsupported,

    /// <summary>Everyone -- including players at other clubs.</summary>
    Everyone,

    /// <summary>Not the workbook's nation.</summary>
    Foreign,

    /// <summary>Foreign goalkeepers.</summary>
    ForeignGoalkeeper,

    /// <summary>Foreign, and not from the European Union.</summary>
    NonEuropeanUnion,

    /// <summary>Non-EU and over 23.</summary>
    NonEuropeanUnionOver23,
}
