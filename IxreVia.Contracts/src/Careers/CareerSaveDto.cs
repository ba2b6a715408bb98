namespace IxreVia.Contracts.Careers;

/// <summary>
/// One save uploaded under a career — the read model behind the careers-list tile
/// badge. <see cref="SaveName"/> is the user-facing save name; it is NOT a file
/// name and carries no extension.
/// </summary>
public sealed record CareerSaveDto(
    Guid IncrementId,
    string SaveName,
    DateOnly? SaveGameDate,
    DateTime SaveStampUtc,
    DateTime ReceivedUtc,
    bool Resident,
    bool Selected,
    bool Switching);
