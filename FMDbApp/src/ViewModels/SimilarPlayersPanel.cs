namespace FMDbApp.ViewModels;

/// <summary>
/// The filters and weights for finding similar players, in one record so a caller holds
/// defaults rather than written literals.
/// </summary>
public sealed record SimilarPlayersPanel(
    int LevelPercent = 50,
    int PositionalPercent = 80,
    bool UseProjectedAttributes = true,
    bool UseTraits = false,
    int MinSharedTraits = 1,
    int MinAge = 0,
    int MaxAge = 60,
    int MinCurrentAbility = 0,
    int MaxCurrentAbility = 200,
    int MinEffectiveCa = 0,
    int MaxEffectiveCa = 200,
    int MinRoleScore = 0,
    int MaxRoleScore = 100);
