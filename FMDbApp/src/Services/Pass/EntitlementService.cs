using System.Globalization;
using IxreVia.Contracts.Desktop;
using IxreVia.Wire;

namespace FMDbApp.Services.Pass;

// What the signed-in account may use, as the account server signed it.
//
// The server's entitlement token is checked against the trusted public keys before anything in
// it counts; the claims then hold only until their own expiry and the ends of the pass and the
// Faces subscription. Nothing here is stored: a launch starts with nothing until the first
// refresh.
public sealed class EntitlementService
{
    private readonly PassSession _session;
    private readonly BackroomClient _client;
    private readonly object _gate = new();
    private Task<string>? _refresh;
    private DateTime _refreshedUtc;
    private string? _token;

    public EntitlementService(PassSession session, BackroomClient client)
    {
        _session = session;
        _client = client;
        // Sign-in, sign-out and restore change what can be shown too.
        _session.Changed += () => Changed?.Invoke();
    }

    /// <summary>The verified claims of the last refresh; null when there are none.</summary>
    public EntitlementPayload? Current { get; private set; }

    /// <summary>Raised when the session or the verified claims change; may fire off the UI thread.</summary>
    public event Action? Changed;

    public bool IsSignedIn => _session.IsSignedIn;

    /// <summary>Whether the account holds the pass now.</summary>
    public bool HasPass => PassFeatures.Pass.Any(Has);

    /// <summary>The account had a pass, and it has ended.</summary>
    public bool PassLapsed => Current?.PassEndsUtc is { } end && end <= DateTimeOffset.UtcNow;

    /// <summary>The signed token behind <see cref="Current"/>, while its claims hold.</summary>
    public string? PassToken => Current is { } claims && claims.ExpiresUtc > DateTimeOffset.UtcNow ? _token : null;

    /// <summary>
    /// Whether <paramref name="feature"/> may be used now: granted in verified claims that have
    /// not expired, within the pass (or, for faces, the subscription) the grant rests on.
    /// </summary>
    public bool Has(string feature)
    {
        var claims = Current;
        var now = DateTimeOffset.UtcNow;
        if (claims is null || claims.ExpiresUtc <= now || !claims.Has(feature))
            return false;
        var ends = feature == PassFeatures.Faces ? claims.FacesEndsUtc : claims.PassEndsUtc;
        return ends is null || ends > now;
    }

    /// <summary>One or two sentences on the account and what it holds.</summary>
    public string Describe()
    {
        if (!IsSignedIn)
            return "Not signed in.";
        var who = string.IsNullOrEmpty(_session.Email) ? "Signed in." : $"Signed in as {_session.Email}.";
        if (Current is not { } claims)
            return who;
        var text = who + (HasPass
            ? claims.PassEndsUtc is { } ends ? $" The pass is on until {Day(ends)}." : " The pass is on."
            : PassLapsed ? $" The pass ended on {Day(claims.PassEndsUtc!.Value)}." : " No pass on this account.");
        if (Has(PassFeatures.Faces))
            text += claims.FacesEndsUtc is { } facesEnd ? $" IxreVia Faces until {Day(facesEnd)}." : " IxreVia Faces is on.";
        return text;
    }

    /// <summary>
    /// Asks the server for the account's entitlement and verifies it. Returns what to tell the
    /// user: the summary on success, else why it failed. Calls made while one runs share it.
    /// </summary>
    public Task<string> RefreshAsync()
    {
        lock (_gate)
        {
            if (_refresh is { IsCompleted: false } running)
                return running;
            return _refresh = RunRefreshAsync();
        }
    }

    /// <summary>Refreshes unless the last refresh is younger than <paramref name="maxAge"/>.</summary>
    public Task RefreshIfStaleAsync(TimeSpan maxAge)
        => DateTime.UtcNow - _refreshedUtc < maxAge ? Task.CompletedTask : RefreshAsync();

    public async Task SignOutAsync()
    {
        await _session.ClearAsync();
        Set(null, null);
    }

    private async Task<string> RunRefreshAsync()
    {
        try
        {
            await _session.EnsureRestoredAsync();
            if (!_session.IsSignedIn)
            {
                Set(null, null);
                return Describe();
            }

            var response = await _client.EntitlementAsync();
            // Only what the token's signature covers counts; the unsigned copy beside it does not.
            if (SignedPayloads.Verify<EntitlementPayload>(response.Token) is not { } verified)
            {
                Set(null, null);
                return "The account's pass could not be verified.";
            }
            Set(verified, response.Token);
            return Describe();
        }
        catch (BackroomCallException ex) when (ex.Code == BackroomCallException.SignedOutCode)
        {
            Set(null, null);
            return IsSignedIn
                ? "The account server did not accept this session: " + ex.Message
                : "The session has ended. Sign in again.";
        }
        catch (BackroomCallException ex) when (ex.NeedsPass)
        {
            Set(null, null);
            return Describe() + " No pass on this account.";
        }
        catch (BackroomCallException ex)
        {
            // The last verified claims stay, within their own expiry.
            return "Could not check the account: " + ex.Message;
        }
        finally
        {
            _refreshedUtc = DateTime.UtcNow;
        }
    }

    private void Set(EntitlementPayload? claims, string? token)
    {
        var changed = !Equals(Current, claims) || _token != token;
        Current = claims;
        _token = token;
        if (changed)
            Changed?.Invoke();
    }

    private static string Day(DateTimeOffset when)
        => when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture);
}
