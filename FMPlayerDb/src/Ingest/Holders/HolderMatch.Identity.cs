namespace FMPlayerDb.Ingest.Holders;

public static partial class HolderMatch
{
    /// <summary>
    /// Whether a sighting carries the identity the first rule compares: a birth date and both name
    /// ids. A sighting the save did not locate a biography for carries none of them.
    /// </summary>
    public static bool HasUsableIdentity(HolderSighting sighting)
        => sighting.DateOfBirth is not null && sighting.FirstNameId is not null && sighting.SurnameId is not null;

    /// <summary>
    /// Whether a holder carries the identity the first rule compares: a birth date and both name ids,
    /// taken from its latest sighting that had them.
    /// </summary>
    public static bool HasUsableIdentity(PlayerHolder holder)
        => holder.DateOfBirth is not null && holder.FirstNameId is not null && holder.SurnameId is not null;
}
