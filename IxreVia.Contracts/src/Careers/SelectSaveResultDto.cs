namespace IxreVia.Contracts.Careers;

/// <summary>What the host answered when a save was selected.</summary>
public sealed record SelectSaveResultDto(Guid IncrementId, string SaveName, bool Ready, string Message, int ReconciledLists);
