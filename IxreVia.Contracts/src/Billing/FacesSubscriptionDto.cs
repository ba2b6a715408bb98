namespace IxreVia.Contracts.Billing;

/// <summary>
/// A user's Faces subscription as the app sees it: which interval, and where that billing
/// period stands (see <see cref="FacesPlans"/> for the plan limits).
/// </summary>
public sealed record FacesSubscriptionDto(
    string Interval,
    string Status,
    DateTime? CurrentPeriodEndUtc,
    bool CancelAtPeriodEnd);
