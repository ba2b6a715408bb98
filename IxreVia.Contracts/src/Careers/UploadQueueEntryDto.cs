namespace IxreVia.Contracts.Careers;

/// <summary>
/// One upload in a caller's account pipeline — what the queue indicator renders:
/// the save's display name, which career it belongs to, when the upload was
/// received, and when it became ready (null = still queued or processing).
/// </summary>
public sealed record UploadQueueEntryDto(
    string SaveName,
    string CareerDisplayName,
    DateTime ReceivedUtc,
    DateTime? LiveReadyUtc);
