/*
 * Lists ten stages in declared order, numbered 0 for Columns through 9 for Writing.
 */
namespace FMScoring;

public enum DerivedStage
{
    Columns,
    SeasonStats,
    Indexing,
    Scoring,
    Projecting,
    Calibrating,
    Price,
    JoinLikelihood,
    Eligibility,
    Writing,
}
