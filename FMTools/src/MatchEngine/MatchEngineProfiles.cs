/*
 * Edition 27 or above selects the FM27 table and identity; anything lower, including the default
 * 0, selects FM26.
 */
namespace FMTools.MatchEngine;

public static class MatchEngineProfiles
{
    public static IReadOnlyList<MatchEngineScoringProfile> For(int gameEdition) =>
        gameEdition >= 27
            ? Fm27MatchEngineProfiles.All
            : Fm26MatchEngineProfiles.All;

    public static MatchEngineModelIdentity IdentityFor(int gameEdition) =>
        gameEdition >= 27
            ? Fm27MatchEngineProfiles.Identity
            : Fm26MatchEngineProfiles.Identity;
}
