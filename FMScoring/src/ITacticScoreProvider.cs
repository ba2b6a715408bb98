/*
 * Contract for scorers that turn a position summary and player attributes into a TacticScore.
 */
namespace FMScoring;

public interface ITacticScoreProvider
{
    string Id { get; }

    IReadOnlyList<string> RequiredAttributes { get; }

    TacticScore Score(string positionSummary, FMReader.Models.PlayerAttributes attributes);
}
