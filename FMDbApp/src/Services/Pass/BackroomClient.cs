using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using IxreVia.Contracts.Auth;
using IxreVia.Contracts.Desktop;
using IxreVia.Wire;

namespace FMDbApp.Services.Pass;

// The HTTP client for every call to the account server and the Faces companion.
//
// Each request names this build (version and app headers) and carries the session's access
// token when there is one, refreshed first when it is about to run out. The server decides
// what a call may do; every refusal comes back as a BackroomCallException with the server's
// error code.
public sealed class BackroomClient
{
    private const string ProjectionPath      = "desktop/projection";
    private const string TrajectoryPath      = "desktop/trajectory";
    private const string StaffProjectionPath = "desktop/staff-projection";
    private const string BuildPath           = "desktop/build/";
    private const string EntitlementPath     = "desktop/entitlement";
    private const string RefreshPath         = "auth/refresh";
    private const string ExchangePath        = "auth/companion/exchange";
    private const string FaceDrawPath        = "faces/draw";
    private const string FaceJobsPath        = "faces/jobs";

    // An access token this close to its end is refreshed before it is sent.
    private static readonly TimeSpan TokenMargin = TimeSpan.FromMinutes(1);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>This build's version as the version header sends it, without build metadata.</summary>
    public static string AppVersion { get; } =
        (typeof(BackroomClient).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(BackroomClient).Assembly.GetName().Version?.ToString()
            ?? "0.0.0").Split('+')[0];

    /// <summary>Raised each time a server refuses this build as too old.</summary>
    public static event Action? UpdateRequired;

    private readonly PassSession _session;
    // One token refresh at a time: the refresh token is single use on the server.
    private readonly SemaphoreSlim _refreshing = new(1, 1);

    public BackroomClient(PassSession session)
    {
        _session = session;
    }

    public Task<ProjectionBatchResponse> ProjectAsync(ProjectionBatchRequest request, CancellationToken cancellationToken = default)
        => SendAsync<ProjectionBatchResponse>(HttpMethod.Post, Api(ProjectionPath), request, true, cancellationToken);

    public Task<TrajectoryResponse> TrajectoryAsync(TrajectoryRequest request, CancellationToken cancellationToken = default)
        => SendAsync<TrajectoryResponse>(HttpMethod.Post, Api(TrajectoryPath), request, true, cancellationToken);

    public Task<StaffProjectionResponse> StaffProjectionAsync(StaffProjectionRequest request, CancellationToken cancellationToken = default)
        => SendAsync<StaffProjectionResponse>(HttpMethod.Post, Api(StaffProjectionPath), request, true, cancellationToken);

    /// <summary>Runs the designer named by <paramref name="kind"/> on the server.</summary>
    public Task<T> BuildAsync<T>(string kind, object wire, CancellationToken cancellationToken = default)
        => SendAsync<T>(HttpMethod.Post, Api(BuildPath + Uri.EscapeDataString(kind)), wire, true, cancellationToken);

    public Task<FaceDrawResponse> DrawFacesAsync(FaceDrawRequest request, CancellationToken cancellationToken = default)
        => SendAsync<FaceDrawResponse>(HttpMethod.Post, Faces(FaceDrawPath), request, true, cancellationToken);

    public Task<FaceJobAccepted> QueueFacesAsync(FaceJobRequest request, CancellationToken cancellationToken = default)
        => SendAsync<FaceJobAccepted>(HttpMethod.Post, Faces(FaceJobsPath), request, true, cancellationToken);

    public Task<FaceJobStatus> FaceJobAsync(Guid jobId, CancellationToken cancellationToken = default)
        => SendAsync<FaceJobStatus>(HttpMethod.Get, Faces(FaceJobsPath + "/" + jobId.ToString("D")), null, true, cancellationToken);

    /// <summary>
    /// Fetches a bundle a job status linked to. A relative link is read against the Faces
    /// server; the session's token goes only to the account and Faces servers themselves.
    /// </summary>
    public Task<FaceBundle> FaceBundleAsync(Uri url, CancellationToken cancellationToken = default)
    {
        var absolute = url.IsAbsoluteUri ? url : new Uri(new Uri(_session.FacesBaseUrl + "/"), url);
        var ours = SameServer(absolute, _session.FacesBaseUrl) || SameServer(absolute, _session.ApiBaseUrl);
        return SendAsync<FaceBundle>(HttpMethod.Get, absolute, null, ours, cancellationToken);
    }

    /// <summary>The signed entitlement for the signed-in account.</summary>
    public Task<EntitlementResponse> EntitlementAsync(CancellationToken cancellationToken = default)
        => SendAsync<EntitlementResponse>(HttpMethod.Get, Api(EntitlementPath), null, true, cancellationToken);

    /// <summary>Trades an approved link code and its PKCE verifier for a session.</summary>
    public Task<AuthResponse> ExchangeAsync(CompanionExchangeRequest request, CancellationToken cancellationToken = default)
        => SendAsync<AuthResponse>(HttpMethod.Post, Api(ExchangePath), request, false, cancellationToken);

    private Uri Api(string path) => new(_session.ApiBaseUrl + "/" + path);

    private Uri Faces(string path) => new(_session.FacesBaseUrl + "/" + path);

    private static bool SameServer(Uri url, string baseUrl)
        => Uri.TryCreate(baseUrl, UriKind.Absolute, out var server)
           && Uri.Compare(url, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    private async Task<T> SendAsync<T>(HttpMethod method, Uri url, object? body, bool signed, CancellationToken cancellationToken)
    {
        var token = signed ? await AccessTokenAsync(cancellationToken) : null;
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Add(DesktopHeaders.AppVersion, AppVersion);
        request.Headers.Add(DesktopHeaders.AppName, DesktopHeaders.DesktopApp);
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: DesktopWire.Json);

        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            throw new BackroomCallException(BackroomCallException.UnreachableCode, "Could not reach the server: " + ex.Message);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new BackroomCallException(BackroomCallException.UnreachableCode, "The server did not answer in time.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw await RefusalAsync(response, cancellationToken);
            try
            {
                return await response.Content.ReadFromJsonAsync<T>(DesktopWire.Json, cancellationToken)
                    ?? throw new JsonException("empty answer");
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                throw new BackroomCallException("bad_answer", "The server's answer could not be read.", (int)response.StatusCode);
            }
        }
    }

    /// <summary>
    /// The refusal as the server coded it. A 401 without a code is a call the server did not
    /// take as signed in. A too-old build is announced through <see cref="UpdateRequired"/>.
    /// </summary>
    private static async Task<BackroomCallException> RefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        ApiError? error = null;
        try
        {
            error = await response.Content.ReadFromJsonAsync<ApiError>(DesktopWire.Json, cancellationToken);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or HttpRequestException)
        {
            // No error envelope: the status alone says what happened.
        }

        var status = (int)response.StatusCode;
        var code = !string.IsNullOrEmpty(error?.Code) ? error.Code
            : response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => BackroomCallException.SignedOutCode,
                HttpStatusCode.UpgradeRequired => DesktopHeaders.UpdateRequiredCode,
                HttpStatusCode.NotFound => "not_found",
                _ => "http_" + status,
            };
        if (code == DesktopHeaders.UpdateRequiredCode)
            UpdateRequired?.Invoke();
        var message = !string.IsNullOrEmpty(error?.Message) ? error.Message
            : $"The server answered {status} {response.ReasonPhrase}.";
        return new BackroomCallException(code, message, status);
    }

    /// <summary>
    /// The access token to send: null when no one is signed in, else the current one, refreshed
    /// first when it is missing or about to run out. A refresh token the server refuses ends the
    /// session.
    /// </summary>
    private async Task<string?> AccessTokenAsync(CancellationToken cancellationToken)
    {
        await _session.EnsureRestoredAsync();
        if (Fresh() is { } current)
            return current;
        if (!_session.IsSignedIn)
            return null;

        await _refreshing.WaitAsync(cancellationToken);
        try
        {
            // Another call may have refreshed while this one waited.
            if (Fresh() is { } refreshed)
                return refreshed;
            if (_session.RefreshToken is not { } refreshToken)
                return null;
            AuthResponse auth;
            try
            {
                auth = await SendAsync<AuthResponse>(HttpMethod.Post, Api(RefreshPath),
                    new RefreshRequest(refreshToken), false, cancellationToken);
            }
            catch (BackroomCallException ex) when (ex.Status == (int)HttpStatusCode.Unauthorized)
            {
                await _session.ClearAsync();
                throw;
            }
            await _session.ApplyAsync(auth);
            return auth.AccessToken;
        }
        finally
        {
            _refreshing.Release();
        }
    }

    private string? Fresh()
        => _session.IsSignedIn && _session.AccessToken is { } token
           && _session.AccessTokenExpiresUtc - TokenMargin > DateTime.UtcNow
            ? token
            : null;
}
