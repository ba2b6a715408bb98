/*
 * Five squad fit step kinds, Friendship to PersonalityClash, numbered 0 to 4.
 */
namespace FMScoring;

public enum SquadFitStepKind
{
    Friendship,
    Dislike,
    Compatriot,
    Language,
    PersonalityClash,
}
