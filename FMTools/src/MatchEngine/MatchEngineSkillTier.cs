/*
 * Four skill tiers; NotScored is first and so the default.
 */
namespace FMTools.MatchEngine;

public enum MatchEngineSkillTier
{
    NotScored,
    Weak,
    Moderate,
    Strong,
}
