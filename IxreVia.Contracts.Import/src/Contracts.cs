using System.IO;
using System.Text.Json.Serialization;
using IxreVia.Contracts.Instructions;

namespace IxreVia.Contracts.Import;

/// <summary>What the plugin streams when reading a save. The core never opens a save file itself —
/// the plugin holds the reader, and connection is its concern. The core is entirely passive:
/// a person's move against a bracket is the interactive surface, so "select which rule to act
/// on" is a move, nothing for the core to ask about.</summary>
/// <param name="UsableKinds">What the editing toolkit can actually <i>change</i>, by the plugin's
/// own <see cref="SaveIntakeKind"/> integer (e.g. <c>(int)SaveIntakeKind.Staff</c>) — a set, so it
/// does not promise in-between kinds the way an enum range would. The core never reads this: a
/// relation between two edits is derived from the edits themselves, delivered and read generically,
/// and the toolkit can change most of what it reads — one direct, the rest through the kind that
/// edits it togther.</param>
public sealed record SaveSetup(
    string         Path,
    FileStream     Stream,
    string         Header,
    SaveGameSource Source,
    long           SaveUid,
    string         SourceLabel,
    string         DateFormat,
    IReadOnlyList<int> UsableKinds);

/// <summary>
/// Where an intake pool came from — scope, not direction, so a walk-in combines into a match-team
/// command without the consumer asking.
/// </summary>
public static class IntakePool
{
    /// <summary>A playable match-staff slice for one team. Matched against a numbered team name,
    /// so a team-scoped command combines into it.</summary>
    public const string TeamScope = "TeamGeneralStaff";
}

/// <summary>
/// One position in a pool, named and kept: the plugin asks about these — whose place a
/// commanded hire could take, for instance — where discarding the name would make it ask twice.
/// </summary>
public sealed record IntakePoolMatch(
    [property: JsonPropertyName("slot")] int         Slot,
    [property: JsonPropertyName("name")] string      Name,
    [property: JsonPropertyName("uid")]  uint?       Uid,
    [property: JsonPropertyName("how")]  string      How);

/// <summary>
/// One intake pool as a save has it: an association in memory, written once by whatever
/// resolved it and read-only after.
/// </summary>
/// <param name="Matches">The pool's entries with their names.</param>
/// <param name="Explanation">Why a pool failed to resolve, where it did — the plugin reports this verbatim.</param>
public sealed record IntakePoolResolution(
    IntakePoolResolutionMethod Method,
    IReadOnlyList<IntakePoolMatch> Matches,
    string Explanation)
{
    /// <summary>How many entries carry a uid.</summary>
    public int Resolved => Matches.Count(m => m.Uid.HasValue);

    /// <summary>The uids of the entries that carry one, in order.</summary>
    public IReadOnlyList<uint> Uids => Matches.Where(m => m.Uid.HasValue).Select(m => m.Uid!.Value).ToList();
}

/// <summary>
/// Source-generated JSON metadata for the messages exchanged between the core and the plugin,
/// written in camel case with null values left out.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy            = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition          = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(ImportCoreMessage))]
[JsonSerializable(typeof(IReadOnlyList<SaveIntakeEdit>))]
[JsonSerializable(typeof(IntakePoolCapture))]
[JsonSerializable(typeof(LegendsInstruction))]
[JsonSerializable(typeof(ShortlistInstruction))]
public sealed partial class ImportCoreWire : JsonSerializerContext;
