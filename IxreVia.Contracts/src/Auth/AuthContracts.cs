namespace IxreVia.Contracts.Auth;

/// <summary>The shared error envelope: a stable machine <see cref="Code"/>, a human
/// <see cref="Message"/>, and optional per-field <see cref="Details"/>.</summary>
public sealed record ApiError(
    string Code,
    string Message,
    IReadOnlyDictionary<string, string[]>? Details = null);

/// <summary>Request to link a companion (add-on) app to the signed-in account.
/// Carries the PKCE <c>code_challenge</c> generated from the device's verifier.</summary>
public sealed record CompanionLinkRequest(string DeviceName, string CodeChallenge);

/// <summary>The link code issued after the user consents. Exchange it for a
/// companion session with the verifier matching the submitted challenge.</summary>
public sealed record CompanionLinkResponse(string Code, DateTime ExpiresUtc);

/// <summary>Trade an approved link code + its PKCE verifier for the companion's own
/// session.</summary>
public sealed record CompanionExchangeRequest(string Code, string CodeVerifier);

/// <summary>Returned by registration; tells the caller whether email confirmation
/// is required before signing in.</summary>
public sealed record RegistrationResponse(string Email, bool ConfirmationRequired);

/// <summary>Consume an email-confirmation token.</summary>
public sealed record ConfirmEmailRequest(string Token);

/// <summary>Ask for a fresh confirmation mail.</summary>
public sealed record ResendConfirmationRequest(string Email);

/// <summary>What a caller may do, after the rank→entitlement decision.
/// <see cref="ValueRank"/> gates the full similarity-ranked list,
/// <see cref="ProjectAnyPlayer"/> gates the projection, and
/// <see cref="SimilarPlayers"/> gates the Similar Players tab.</summary>
public sealed record Entitlements(
    UserTier Tier,
    bool ValueRank,
    bool ProjectAnyPlayer,
    bool SimilarPlayers)
{
    /// <summary>The uniform "this needs Backroom" answer for a capability the caller
    /// lacks.</summary>
    public const string BackroomRequiredCode = "backroom_required";

    /// <summary>Derives a caller's entitlements from their rank. One mapping, shared by
    /// every consumer.</summary>
    public static Entitlements For(UserTier tier) => tier >= UserTier.Backroom
        ? Unrestricted with { Tier = tier }
        : new(tier, ValueRank: false, ProjectAnyPlayer: false, SimilarPlayers: false);

    /// <summary>The unrestricted set.</summary>
    public static Entitlements Unrestricted { get; } = new(
        UserTier.Admin, ValueRank: true, ProjectAnyPlayer: true, SimilarPlayers: true);

    /// <summary>Whether any capability is withheld.</summary>
    public bool IsRestricted => !ValueRank || !ProjectAnyPlayer || !SimilarPlayers;
}

/// <summary>Thrown when a feature requires the paid tier.</summary>
public sealed class BackroomRequiredException(string feature)
    : Exception($"FM Backroom feature \"{feature}\" requires a paid player")
{
    /// <summary>The capability that needs the upgrade.</summary>
    public string Feature { get; } = feature;
}

/// <summary>Stable machine-readable auth error codes.</summary>
public static class AuthErrorCodes
{
    /// <summary>
    /// These values are the stable machine codes sent in ApiError.Code. Callers match on the exact
    /// text, so renaming one breaks every client that compares against the old string.
    /// </summary>
    public const string InvalidCredentials = "invalid_credentials";
    /// <summary>
    /// This code belongs to the confirmation step that RegistrationResponse.ConfirmationRequired
    /// announces at sign-up.
    /// </summary>
    public const string EmailNotConfirmed = "email_not_confirmed";
    /// <summary>
    /// This is the failure answer for a ConfirmEmailRequest whose token cannot be consumed.
    /// </summary>
    public const string InvalidConfirmationToken = "invalid_confirmation_token";
}

/// <summary>FM Backroom's claim vocabulary.</summary>
public static class SessionClaims
{
    /// <summary>
    /// These are claim type strings, written and read as exact text. A session issued under an old
    /// name would no longer match after a rename.
    /// </summary>
    public const string Tier = "tier";
    public const string FacesUntil = "faces_until";
    public const string FacesPlan = "faces_plan";
    public const string PassUntil = "pass_until";
    public const string Purpose = "purpose";
    /// <summary>
    /// Unlike the other entries, this uses hyphens rather than underscores. Keep the exact string,
    /// since it is compared as text.
    /// </summary>
    public const string ErasePurpose = "erase-account";
}

/// <summary>Account rank. Comparable: <c>caller.Tier >= UserTier.Admin</c>.</summary>
public enum UserTier
{
    /// <summary>Unpaid player tier.</summary>
    Free = 0,
    /// <summary>Paid player tier.</summary>
    Backroom = 1,
    /// <summary>Administrative account tier.</summary>
    Admin = 100,
}
