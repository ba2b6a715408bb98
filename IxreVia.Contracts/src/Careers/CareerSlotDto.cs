namespace IxreVia.Contracts.Careers;

/// <summary>
/// Does this account have a career slot left for one more career? Populated by
/// the API from <see cref="CareerLimits.MaxCareers"/>; the client renders it but
/// never re-derives the rule.
/// </summary>
public sealed record CareerSlotDto(bool Allowed, int Used, int? Max, string Message);
