namespace FMPlayerDb.Ingest.Holders;

/// <summary>What the game's shipped data knows about a unique identifier.</summary>
public sealed record ShippedPerson(string? Name, DateOnly? DateOfBirth);
