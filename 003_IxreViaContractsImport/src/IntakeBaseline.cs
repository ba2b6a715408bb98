namespace IxreVia.Contracts.Import;

/// <summary>
/// Uids assumes every Matched entry carries a Uid; reading it throws if a Matched entry has a null
/// Uid.
/// </summary>
public sealed record IntakePoolResolution(
    IntakePoolResolutionMethod Method,
    IReadOnlyList<IntakePoolMatch> Matches,
    string Explanation)
{
    /// How many of the matches the pool actually resolved to a Matched link.
    public int Resolved => Matches.Count(m => m.Outcome == IntakeLinkOutcome.Matched);

    /// The ids behind those Matched links.
    public IReadOnlyList<uint> Uids =>
        [
            ..Matches
            .Where(m => m.Outcome == IntakeLinkOutcome.Matched)
            .Select(m => m.Uid!.Value)
          ];
}

public sealed record SaveIntakeResolved(
    IntakePoolResolution Resolution,
    IReadOnlyList<PostIntakePlayer> Players,
    SaveIntakeSnapshot Snapshot);
