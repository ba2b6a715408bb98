using System.Globalization;

namespace IxreVia.Contracts.Import;

/// <summary>
/// Keys the importer writes into a save database's meta table and the tooling reads back,
/// so both name the row the same way.
/// </summary>
public static class SaveMetaKeys
{
    /// <summary>
    /// The managed club's ID, as the game stores it.
    /// </summary>
    public const string ClubId = "SaveManagedClubId";

    /// <summary>
    /// The managed club's name.
    /// </summary>
    public const string ClubName = "SaveManagedClub";
    /// <summary>
    /// These strings are the row names stored in the meta table. Renaming one leaves rows already
    /// written under the old name unread.
    /// </summary>
    public const string Manager = "SaveManagedClubManager";
    public const string Reputation = "SaveManagedClubReputation";
    /// <summary>
    /// This is stored separately from Reputation, so a reputation value can be kept while being
    /// marked as doubtful.
    /// </summary>
    public const string ReputationIsSuspect = "SaveManagedClubReputationSuspect";
    public const string MaxWagePerWeek = "SaveManagedClubMaxWagePerWeek";

    /// <summary>
    /// The managed club's transfer budget.
    /// </summary>
    public const string TransferBudget = "SaveManagedClubTransferBudget";

    /// <summary>
    /// The managed club's wage budget in minor units.
    /// </summary>
    public const string WageBudget = "SaveManagedClubWageBudget";
    public const string SquadSize = "SaveManagedClubSquadSize";

    /// <summary>
    /// How many clubs in the save the game counts as human-managed when the import ran.
    /// </summary>
    public const string HumanManagerCount = "SaveManagedClubHumanCount";

    /// <summary>
    /// Which of those clubs the player was managing.
    /// </summary>
    public const string HumanManagerIndex = "SaveManagedClubHumanIndex";

    /// <summary>The managed club's transfer budget from meta, null when unknown.</summary>
    public static long? ReadTransferBudget(IReadOnlyDictionary<string, string> meta) =>
        meta.TryGetValue(TransferBudget, out var value)
        && long.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var budget)
            ? budget
            : null;

    /// <summary>
    /// The managed club's wage budget in minor units from meta, null when unknown.
    /// </summary>
    public static long? ReadWageBudget(IReadOnlyDictionary<string, string> meta) =>
        meta.TryGetValue(WageBudget, out var value)
        && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var budget)
            ? budget
            : null;
}
