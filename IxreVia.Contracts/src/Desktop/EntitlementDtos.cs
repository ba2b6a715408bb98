using IxreVia.Contracts.Auth;
using IxreVia.Contracts.Billing;

namespace IxreVia.Contracts.Desktop;

/// <summary>Pass feature keys. The grant carries the concrete feature
/// list; tiers only decide the default list for new grants.</summary>
public static class PassFeatures
{
    /// <summary>
    /// Has compares keys ordinally, so these are exact, case-sensitive wire strings. Renaming one
    /// stops it matching feature lists already carried in issued claims.
    /// </summary>
    public const string Projection = "projection";
    public const string Builders = "builders";
    /// <summary>Player faces — not part of the Pass feature list.</summary>
    public const string Faces = "faces";

    /// <summary>Features a Pass account gets.</summary>
    public static IReadOnlyList<string> All => Pass;

    /// <summary>The default feature grant for a tier. Free grants nothing.</summary>
    public static IReadOnlyList<string> For(UserTier tier) => tier switch
    {
        < UserTier.Backroom => Array.Empty<string>(),
        _ => Pass,
    };

    /// <summary>The Pass feature list — the single source of truth for
    /// paid Pass grants.</summary>
    public static IReadOnlyList<string> Pass { get; } =
        [Projection, Builders];
}

/// <summary>The entitlement claims.
/// <see cref="Editions"/> is nullable: claims without it mean "all editions".
/// <see cref="FacesEndsUtc"/> is the end of the faces-only entitlement.</summary>
public sealed record EntitlementPayload(
    Guid UserId,
    string Email,
    UserTier Tier,
    IReadOnlyList<string> Features,
    DateTimeOffset? PassEndsUtc,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<string>? Editions = null,
    DateTimeOffset? FacesEndsUtc = null)
{
    /// <summary>
    /// This checks the feature list only and ignores Editions and the end dates. Use the overload
    /// with an edition for edition-gated checks. Faces is true only where a grant lists it, since
    /// Pass never includes it.
    /// </summary>
    public bool Has(string feature)
        => Features.Contains(feature, StringComparer.Ordinal);

    /// <summary>Full check: feature granted AND covers <paramref name="edition"/>.</summary>
    public bool Has(string feature, int edition)
        => Has(feature) && Covers(edition);

    /// <summary>Whether these claims cover the edition (no claim => covered).</summary>
    public bool Covers(int edition)
        => Editions is null || PassEditions.Covers(Editions, edition);
}

/// <summary>What the client receives after a refresh: the token and its claims.</summary>
public sealed record EntitlementResponse(string Token, EntitlementPayload Payload);
