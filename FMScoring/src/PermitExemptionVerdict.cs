namespace FMScoring;

/// <summary>
/// What <see cref="WorkPermitExemptionGate.Evaluate"/> decided: whether the player is exempt from a permit,
/// why, and the nation that made him so (null when none did).
/// </summary>
public readonly record struct PermitExemptionVerdict(
    PermitExemption Status,
    string Reason,
    int? ThroughNationId)
{
    /// <summary>A verdict the database cannot reach, with the reason it cannot.</summary>
    public static PermitExemptionVerdict Unknown(string reason) => new(PermitExemption.Unknown, reason, null);
}
