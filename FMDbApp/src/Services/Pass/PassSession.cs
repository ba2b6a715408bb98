using IxreVia.Contracts.Auth;
using Microsoft.Maui.Storage;

namespace FMDbApp.Services.Pass;

// The client's view of the signed-in IxreVia account.
//
// The refresh token and email live in platform secure storage (with a Preferences
// fallback). The access token and tier are memory only and get repopulated by the first
// refresh after launch.
public sealed class PassSession
{
    // Where the account API lives. Order: an explicit environment variable, then the
    // player's saved choice, then production.
    public const string ApiBaseUrlKey = "pass.apiBaseUrl";
    public const string ProductionApi = "https://api.passhost.example";

    // Where the Faces companion lives, resolved in the same order as the account API.
    public const string FacesBaseUrlKey    = "pass.facesBaseUrl";
    public const string ProductionFaces    = "https://faces.passhost.example";
    public const string DevelopmentFaces   = "https://localhost:7240";

    public const string DevelopmentApi    = "https://localhost:7210";
    private const string RefreshTokenKey = "pass.refreshToken";
    private const string EmailKey        = "pass.email";

    public string FacesBaseUrl
    {
        get
        {
            string? env = System.Environment.GetEnvironmentVariable("IXREVIA_FACES");
            if (!string.IsNullOrEmpty(env))
                return env.TrimEnd('/');
            string? saved = Preferences.Default.Get<string?>(FacesBaseUrlKey, null);
            if (!string.IsNullOrEmpty(saved))
                return saved.TrimEnd('/');
            return ProductionFaces;
        }
    }

    public string ApiBaseUrl
    {
        get
        {
            string? env = System.Environment.GetEnvironmentVariable("IXREVIA_API");
            if (!string.IsNullOrEmpty(env))
                return env.TrimEnd('/');
            string? saved = Preferences.Default.Get<string?>(ApiBaseUrlKey, null);
            if (!string.IsNullOrEmpty(saved))
                return saved.TrimEnd('/');
            return ProductionApi;
        }
    }

    // Coalesces the first EnsureRestoredAsync so later callers share one disk read.
    private Task? _restore;

    public string? AccessToken { get; private set; }
    public DateTime AccessTokenExpiresUtc { get; private set; }
    public string? RefreshToken { get; private set; }
    public string? Email { get; private set; }
    public UserTier? Tier { get; private set; }

    /// <summary>
    /// Depends only on the refresh token, so it is true right after restore even though AccessToken
    /// and Tier stay null until the first refresh.
    /// </summary>
    public bool IsSignedIn => !string.IsNullOrEmpty(RefreshToken);

    // Fired after restore/apply/clear so the account panel can repaint.
    public event Action? Changed;

    /// <summary>Restore token state from storage once; later callers share the same task.</summary>
    public Task EnsureRestoredAsync() => _restore ??= RestoreAsync();

    private async Task RestoreAsync()
    {
        // Changed fires only after both values are loaded.
        RefreshToken = await ReadSecretAsync(RefreshTokenKey);
        Email        = await ReadSecretAsync(EmailKey);
        Changed?.Invoke();
    }

    public async Task ApplyAsync(AuthResponse auth)
    {
        AccessToken          = auth.AccessToken;
        // Relabels the value as UTC without shifting it, so expiry checks against UtcNow aren't
        // skewed by an Unspecified kind.
        AccessTokenExpiresUtc = DateTime.SpecifyKind(auth.AccessTokenExpiresUtc, DateTimeKind.Utc);
        RefreshToken         = auth.RefreshToken;
        Email                = auth.User.Email;
        Tier                 = auth.User.Tier;

        await WriteSecretAsync(RefreshTokenKey, auth.RefreshToken);
        await WriteSecretAsync(EmailKey, auth.User.Email);

        // Raised only after both writes, so listeners see state that is already persisted.
        Changed?.Invoke();
    }

    public Task ClearAsync()
    {
        AccessToken            = null;
        AccessTokenExpiresUtc  = default;
        RefreshToken           = null;
        Email                  = null;
        Tier                   = null;

        // Both copies go, so the next launch cannot restore a token from the Preferences fallback.
        RemoveSecret(RefreshTokenKey);
        RemoveSecret(EmailKey);

        Changed?.Invoke();
        return Task.CompletedTask;
    }

    // --- storage ---
    // SecureStorage isn't reliable on every target, and a token that can't round-trip
    // would silently sign the user out on every launch. Fall back to Preferences when
    // secure storage fails or holds nothing.

    private static async Task<string?> ReadSecretAsync(string key)
    {
        try
        {
            // An empty secure value is treated as missing and the Preferences copy is tried.
            string? value = await SecureStorage.Default.GetAsync(key);
            if (!string.IsNullOrEmpty(value))
                return value;
        }
        catch
        {
            // Fall through to the fallback path below.
        }

        string fallback = Preferences.Default.Get(key, string.Empty);
        // Empty maps to null so callers check one absent state.
        return fallback.Length == 0 ? null : fallback;
    }

    private static async Task WriteSecretAsync(string key, string value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(key, value);

            // Drop any fallback copy so no stale value is left behind.
            Preferences.Default.Remove(key);
            return;
        }
        catch
        {
            // fall through
        }

        // Reached only when SecureStorage threw; the value is then kept in Preferences instead.
        Preferences.Default.Set(key, value);
    }

    private static void RemoveSecret(string key)
    {
        try
        {
            SecureStorage.Default.Remove(key);
        }
        catch
        {
            // fall through
        }

        // Runs even when the secure removal throws.
        Preferences.Default.Remove(key);
    }
}
