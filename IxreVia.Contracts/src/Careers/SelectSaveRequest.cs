namespace IxreVia.Contracts.Careers;

/// <summary>
/// Make this save the career's displayed state ("select as current").
/// </summary>
public sealed record SelectSaveRequest(Guid IncrementId);
