using IxreVia.Contracts.Auth;

namespace IxreVia.Contracts.Careers;

/// <summary>
/// The single source of truth for the per-career free uses. A career on a capped
/// tier gets one free intake edit and three free Titan windows. Every surface that
/// asks "is this free?" counts through here — no second copy of the numbers.
/// </summary>
public static class FreeAllowances
{
    /// <summary>A 409 <c>code</c> for the allowance-exhausted refusal.</summary>
    public const string UsedCode = "allowance_used";

    /// <summary>The free-use ceiling for a tier and allowance kind; null = no cap.</summary>
    public static int? Max(UserTier tier, AllowanceKind kind) =>
        tier is UserTier.Backroom or UserTier.Admin
            ? null
            : kind switch
            {
                AllowanceKind.IntakeEdit => 1,
                AllowanceKind.Titans => 3,
                _ => 0,
            };

    // Noun-phrase keys: never concatenate these with an independently-cased word.

    /// <summary>The noun phrase for an allowance, singular/plural
    /// ("youth intake edit", "FM Titans").</summary>
    public static string Noun(AllowanceKind kind, int count) => kind switch
    {
        AllowanceKind.IntakeEdit => count == 1 ? "youth intake edit" : "youth intake edits",
        AllowanceKind.Titans => count == 1 ? "FM Titan" : "FM Titans",
        _ => kind.ToString(),
    };
}
