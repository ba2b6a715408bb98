namespace FMDatabase.Save;

/// <summary>
/// A person's agreed squad role.
/// </summary>
public enum AgreedPlayerImportance
{
    /// <summary>
    /// Value 0 — no role agreed yet. Distinct from
    /// <see cref="FirstChoiceGoalkeeper"/>, which carries its own value of 15.
    /// </summary>
    NotSet = 0,

    /// <summary>Value 1.</summary>
    StarPlayer = 1,

    /// <summary>Value 2.</summary>
    ImportantPlayer = 2,

    /// <summary>Value 3.</summary>
    RegularStarter = 3,

    /// <summary>Value 4.</summary>
    SquadPlayer = 4,

    /// <summary>Value 7.</summary>
    FringePlayer = 7,

    /// <summary>Value 10.</summary>
    BreakthroughProspect = 10,

    /// <summary>Value 11.</summary>
    FutureProspect = 11,

    /// <summary>Value 15, the dedicated first-choice-goalkeeper value.</summary>
    FirstChoiceGoalkeeper = 15,

    /// <summary>Value 20.</summary>
    Backup = 20,
}
