/*
 * Forty personality types numbered upward from 1, each member one above the last, so ModelCitizen
 * is 40.
 */
namespace FMScoring;

public enum PersonalityType
{
    /// <summary>
    /// Starting at 1 leaves zero unnamed, so a default value matches no type.
    /// </summary>
    Professional = 1,
    Determined,
    Temperamental,
    Balanced,
    ModelProfessional,
    Driven,
    Slack,
    Casual,
    VeryAmbitious,
    Ambitious,
    Unambitious,
    Honest,
    Sporting,
    Unsporting,
    Realist,
    EasilyDiscouraged,
    LowDetermination,
    VeryLoyal,
    Loyal,
    Mercenary,
    Fickle,
    IronWilled,
    Resilient,
    Spineless,
    LowSelfBelief,
    BornLeader,
    CharismaticLeader,
    Leader,
    Devoted,
    LightHearted,
    Jovial,
    Spirited,
    Resolute,
    FairlyDetermined,
    FairlyProfessional,
    FairlyAmbitious,
    FairlyLoyal,
    FairlySporting,
    Perfectionist,
    ModelCitizen,
}
