namespace FMPlayerDb.Ingest.Holders;

/// <summary>
/// Which rule linked a sighting to an established holder.
/// </summary>
public enum HolderRule
{
    /// <summary>
    /// None is also the enum's default value.
    /// </summary>
    None = 0,
    Identity,   // rule 1: this sighting's own bio defines a holder
    LiveRecord, // rule 2: no bio; the live-record fields on the sighting name a holder
    Shipped,    // the shipping lookup: a shipping-known UID, claimed under that identity
}
