namespace IxreVia.Contracts.Careers;

/// <summary>The caller's upload backlog.</summary>
public sealed record UploadQueueDto(int QueueLength, IReadOnlyList<UploadQueueEntryDto> Uploads);
