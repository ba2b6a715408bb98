namespace FMDatabase.Save;

/// <summary>
/// Which record supplied the base for resolving a match-role slot's weight in a tactic.
/// </summary>
public enum MatchRoleSource
{
    /// <summary>No record: the slot had no match-role.</summary>
    None = 0,


    /// <summary>The tactic's own table.</summary>
    Tactic = 1,


    /// <summary>The preset table the game ships.</summary>
    Preset = 2,
}
