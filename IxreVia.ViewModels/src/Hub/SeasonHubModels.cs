/*
 * Immutable records holding season hub data: competitions with their standings, and titled boards
 * of ranked leaders.
 */
namespace IxreVia.ViewModels.Hub;

public sealed record SeasonCompetition(string Name, string Status, string Detail, CompetitionStanding Standing);
public sealed record SeasonLeader(int Rank, string Name, string Figure, bool IsTop);
public sealed record SeasonLeaderBoard(string Title, IReadOnlyList<SeasonLeader> Leaders, int Column);
