namespace FMDatabase.Save;

/// <summary>One FM team in the managed club's playing hierarchy.</summary>
public sealed record SaveSquadTeam(uint TeamCode, int TeamOrder, string BucketKey, string DisplayName, IReadOnlyList<uint> PlayerUids);
