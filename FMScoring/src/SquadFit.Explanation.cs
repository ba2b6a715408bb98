namespace FMScoring;

/// <summary>One input→output step of the squad-fit formula over a single squad member.</summary>
public sealed record SquadFitStep(
    uint MemberUid, SquadFitStepKind Kind, int Before, int After);

/// <summary>
/// One squad-fit group the newcomer was compared against.
/// </summary>
/// <param name="Group">The group that was read.</param>
/// <param name="FirstMemberUid">The first member of the group.</param>
/// <param name="FirstMember">That member's own parts.</param>
/// <param name="Steps">Every input→output step of the group.</param>
/// <param name="Affinity">The summed affinity.</param>
/// <param name="OutSum">The summed out-of-position penalty.</param>
/// <param name="Taken">Whether this group was the one compared.</param>
public sealed record SquadFitGroupReading(
    int Group,
    uint FirstMemberUid,
    SquadFit.PairParts FirstMember,
    IReadOnlyList<SquadFitStep> Steps,
    int Affinity,
    int OutSum,
    bool Taken);

/// <summary>A squad member's parts, keyed by their personnel uid.</summary>
public sealed record SquadFitMemberPair(uint Uid, SquadFit.PairParts Parts);

/// <summary>
/// The full account of one squad-fit read: how the player read against every
/// squad group, which group it was compared to, and the steps that produced the
/// value — rather than the bare score.
/// </summary>
/// <param name="Verdict">How the read ended.</param>
/// <param name="AtClub">
/// Whether the player's row carries an <c>AT_CLUB</c> value for the resolving club.
/// </param>
/// <param name="Groups">Every squad group offered.</param>
/// <param name="OwnGroup">The members of the club's current squad.</param>
public sealed record SquadFitExplanation(
    SquadFitVerdict Verdict,
    bool AtClub,
    IReadOnlyList<SquadFitGroupReading> Groups,
    IReadOnlyList<SquadFitMemberPair> OwnGroup);

/// <summary>
/// Everything that was read about a player's squad fit, with each structural read
/// named separately.
/// </summary>
/// <param name="Explanation">The group-level selection, arithmetic and input→output steps.</param>
/// <param name="Player">The player whose fit was read. Null when no person was found.</param>
/// <param name="People">Every person whose shape was read.</param>
/// <param name="Names">Friendly full names for people.</param>
/// <param name="ClubName">The resolving club's name, when known.</param>
/// <param name="Basis">The signing the read was anchored to, when there is one.</param>
/// <param name="HomeLanguage">The player's own language code, when known.</param>
public sealed record SquadFitBreakdown(
    SquadFitExplanation Explanation,
    SquadFitPerson? Player,
    IReadOnlyDictionary<uint, SquadFitPerson> People,
    IReadOnlyDictionary<uint, string> Names,
    string? ClubName,
    string? Basis,
    int? HomeLanguage);

/// <summary>One sentence the engine attached to a delta, verbatim.</summary>
public sealed record SquadFitReason(string Text, string Effect, int Weight);
