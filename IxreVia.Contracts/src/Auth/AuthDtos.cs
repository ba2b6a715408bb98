using IxreVia.Contracts.Billing;

namespace IxreVia.Contracts.Auth;

/// <summary>
/// Wire contracts shared by the server and the client.
/// </summary>
public sealed record RegisterRequest(string Email, string Password);

public sealed record LoginRequest(string Email, string Password);

public sealed record RefreshRequest(string RefreshToken);

/// <param name="EmailConfirmed">
/// Whether the account's e-mail address is confirmed. Defaults to false, so a value
/// that leaves it out reads as unconfirmed.
/// </param>
public sealed record UserDto(Guid Id, string Email, UserTier Tier, bool EmailConfirmed = false,
    IReadOnlyList<PassDto>? Passes = null, FacesSubscriptionDto? Faces = null);

/// <summary>
/// Both expiry times are UTC. The user profile comes with the tokens, so after signing in the
/// client knows the tier without another request.
/// </summary>
public sealed record AuthResponse(
    string AccessToken,
    DateTime AccessTokenExpiresUtc,
    string RefreshToken,
    DateTime RefreshTokenExpiresUtc,
    UserDto User);
