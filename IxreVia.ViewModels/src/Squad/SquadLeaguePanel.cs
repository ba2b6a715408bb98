namespace IxreVia.ViewModels.Squad;

/// <summary>One roster line in the divisional view's builder: a player at a named club, with their
/// effective ability and whether the club is ours.</summary>
public sealed record SquadLeagueClub(long ClubId, string ClubName, long UniqueId, string PlayerName, int EffectiveCa, bool IsOurs);

/// <summary>One team's aggregate in the divisional view: its average and whether it is ours.</summary>
public sealed record SquadLeagueTeam(string ClubName, double Average, bool IsOurs);
