namespace IxreVia.Contracts.Import;

/// <summary>
/// FM's personality shape — one constant shared by the game-files reader and its consumers.
/// </summary>
public static class PlayerModelShape
{
    /// <summary>The eight personality dimensions FM evaluates — the decoded array's length.</summary>
    public const int PersonalityCount = 8;
}
