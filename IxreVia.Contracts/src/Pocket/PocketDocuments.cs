using System.Security.Cryptography;
using System.Text;
using IxreVia.Contracts.Careers;

namespace IxreVia.Contracts.Pocket;

/// <summary>
/// Wire shapes for the persistent two-way document channel
/// (<c>/pocket/documents/*</c>): the whole-document baselines a pocket pulls, and the
/// hash-guarded edits it PUTs back. They share one shape because a pocket toggle
/// needs both halves of the same round trip as a unit.
/// </summary>
/// <remarks>
/// The consistency contract is the same compare-and-set the legacy one-way planner
/// intake used, decided once at the desktop: a disk already carrying an edit the
/// pocket has never seen is a conflict (the pocket refetches and replays), otherwise
/// the pocket's copy lands and the answer names the stored hash as the next guard —
/// so two radios toggling players serialise even within one 8 s tick. The answer
/// carries the authoritative FULL document, not a delta: re-reading a whole document
/// is cheaper than reasoning about drift, and the documents are small.
/// </remarks>
public sealed record PocketCareerDocumentsDto(
    string SquadPlannerJson,
    string StaffPlannerJson,
    string AmbitionsJson,
    string? HolidayJson = null,
    IReadOnlyList<TraitOptionDto>? Traits = null);

/// <summary>
/// One hash-guarded document write. <c>BaseHash</c> is the hash of the document the
/// pocket last saw — the desktop's compare-and-set guard, named the same way in every
/// shape that carries it; <c>Json</c> is the complete replacement document.
/// </summary>
public sealed record PocketDocumentEdit(string BaseHash, string Json);

/// <summary>
/// Per-document edits for one career. Each document is optional: the holidays
/// toggle writes Squad Planner alone, an ambition toggle writes Ambitions alone,
/// and the compare-and-set guard is per document — toggling the board's ambition
/// must not conflict with a simultaneous planner toggle.
/// </summary>
public sealed record PocketDocumentsSyncRequest(
    string Key,
    PocketDocumentEdit? SquadPlanner,
    PocketDocumentEdit? StaffPlanner,
    PocketDocumentEdit? Ambitions);

/// <summary>
/// The authoritative post-write state, plus — for pushes that lose the compare-and-set
/// — the documents that already landed, so the pusher knows *which* edit is gone and
/// can roll its optimistic overlay back instead of retrying the same guard forever. An
/// empty conflict list is the common case: the write won.
/// </summary>
public sealed record PocketDocumentsSyncReply(
    PocketCareerDocumentsDto Documents,
    IReadOnlyList<string> Taken,
    IReadOnlyList<string> Conflicts);

/// <summary>
/// The document names, named once.
/// </summary>
public static class PocketDocuments
{
    /// <summary>
    /// Public const values are copied into each assembly that reads them when it compiles, so
    /// changing one of these strings reaches other tiers only after every consumer of this
    /// contracts library is rebuilt. The spaces are part of the values.
    /// </summary>
    public const string SquadPlanner = "Squad Planner";
    /// <summary>
    /// Each name pairs with the like-named edit slot on PocketDocumentsSyncRequest and the
    /// like-named JSON field on PocketCareerDocumentsDto.
    /// </summary>
    public const string StaffPlanner = "Staff Planner";
    /// <summary>
    /// There is no holiday name, matching the request having no holiday slot: HolidayJson arrives
    /// in a baseline but has no edit of its own in this contract.
    /// </summary>
    public const string Ambitions = "Ambitions";

    /// <summary>
    /// The guard for a document's content: SHA-256 over the exact bytes stored. Two sides
    /// hashing the same snapshot text agree; a pocket and a disk that disagree are, by
    /// definition, different documents.
    /// </summary>
    public static string Hash(string json) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(json ?? string.Empty)));
}
