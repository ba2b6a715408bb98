namespace FMPlayerDb.Decode;

/// <summary>
/// Which layer a player's contract dates came from, the <c>players.ContractSource</c> vocabulary.
/// Two save readers refresh different halves of the block, so there are four values.
/// </summary>
public static class ContractSource
{
    /// <summary>Every date is the career-start value from the shipped database.</summary>
    public const string Import = "Import";

    /// <summary>Start and expiry are the save's current ones; the joined date is career-start.</summary>
    public const string SaveTerms = "SaveTerms";

    /// <summary>The joined date is the save's current one; start and expiry are career-start.</summary>
    public const string SaveJoined = "SaveJoined";

    /// <summary>Both save readers found him, so every date is current.</summary>
    public const string Save = "Save";
}

/// <summary>The <c>players.WageSource</c> stamp: NULL is the shipped wage.</summary>
public static class WageSource
{
    /// <summary>The wage is the save's current contract wage.</summary>
    public const string Save = "save";
}

/// <summary>The <c>players.PersonalitySource</c> stamp: NULL is the shipped personality.</summary>
public static class PersonalitySource
{
    /// <summary>The personality block is the save's.</summary>
    public const string Save = "save";
}
