namespace IxreVia.Contracts.Careers;

/// <summary>
/// The free uses a career has spent, and how many it has left — the source of
/// truth a client renders from.
/// </summary>
public sealed record CareerAllowancesDto(
    /// <summary>Exempt career: nothing is capped.</summary>
    bool Unlimited,
    AllowanceDto IntakeEdit,
    AllowanceDto Titans)
{
    /// <summary>
    /// Every kind other than IntakeEdit, including unknown values, resolves to Titans.
    /// </summary>
    public AllowanceDto For(AllowanceKind kind) =>
        kind == AllowanceKind.IntakeEdit ? IntakeEdit : Titans;
}
