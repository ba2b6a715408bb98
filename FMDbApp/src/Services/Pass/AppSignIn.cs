using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using IxreVia.Contracts.Auth;
using Microsoft.Maui.ApplicationModel;

namespace FMDbApp.Services.Pass;

/// <summary>How one sign-in attempt ended.</summary>
/// <param name="SignedIn">A session was received and saved.</param>
/// <param name="Replaced">A newer attempt took over this one; it says nothing further.</param>
/// <param name="Message">What to tell the user.</param>
public sealed record SignInResult(bool SignedIn, bool Replaced, string Message);

// Signs this app in through the account site in the user's own browser (companion link with
// PKCE): the site asks the signed-in user to confirm, then sends the browser back to a one-off
// loopback address here with the link code; the code and this attempt's verifier are traded
// for a session. The password never passes through the app.
public sealed class AppSignIn
{
    private const string LinkPath    = "link";
    private const string AccountPath = "account";

    // How long an attempt waits for the browser to come back.
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(10);

    private readonly PassSession _session;
    private readonly BackroomClient _client;
    private CancellationTokenSource? _attempt;

    public AppSignIn(PassSession session, BackroomClient client)
    {
        _session = session;
        _client = client;
    }

    /// <summary>
    /// Opens the account site to link this app and waits for it to come back. Pressing again
    /// starts a new attempt; the waiting one then returns <c>Replaced</c>.
    /// </summary>
    public async Task<SignInResult> SignInAsync()
    {
        var attempt = new CancellationTokenSource(Patience);
        Interlocked.Exchange(ref _attempt, attempt)?.Cancel();

        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using var listener = new HttpListener();
        var redirect = $"http://127.0.0.1:{FreePort()}/";
        listener.Prefixes.Add(redirect);
        try
        {
            listener.Start();
            var link = $"{_session.ApiBaseUrl}/{LinkPath}?device={Uri.EscapeDataString(Environment.MachineName)}" +
                       $"&challenge={challenge}&state={state}&redirect={Uri.EscapeDataString(redirect)}";
            if (!await OpenAsync(new Uri(link)))
                return new(false, false, "Could not open your browser.");

            string? code = null;
            while (code is null)
            {
                var context = await listener.GetContextAsync().WaitAsync(attempt.Token);
                var query = context.Request.QueryString;
                // Anything else that reaches the port (a favicon, a stale tab) is turned away.
                var ours = query["state"] == state;
                code = ours ? query["code"] : null;
                await AnswerAsync(context.Response, ours
                    ? code is null ? "The account site did not confirm the link. Go back to the app and try again." : "Link confirmed. You can close this tab: the app finishes signing in."
                    : "This page is not part of a sign-in in progress.");
                if (ours && code is null)
                    return new(false, false, "The account site did not confirm the link. Press Sign in to try again.");
            }

            var auth = await _client.ExchangeAsync(new CompanionExchangeRequest(code, verifier), attempt.Token);
            if (_attempt != attempt)
                return new(false, true, "");
            await _session.ApplyAsync(auth);
            return new(true, false, $"Signed in as {auth.User.Email}.");
        }
        catch (OperationCanceledException)
        {
            return _attempt != attempt
                ? new(false, true, "")
                : new(false, false, "Sign-in timed out. Press Sign in to try again.");
        }
        catch (BackroomCallException ex)
        {
            return new(false, false, "Sign-in failed: " + ex.Message);
        }
        catch (HttpListenerException ex)
        {
            return new(false, false, "Could not wait for the browser: " + ex.Message);
        }
        finally
        {
            Interlocked.CompareExchange(ref _attempt, null, attempt);
            attempt.Dispose();
        }
    }

    /// <summary>Opens the account site in the browser; false when no browser could be opened.</summary>
    public bool OpenAccountPage()
    {
        try
        {
            var opening = Browser.Default.OpenAsync(new Uri($"{_session.ApiBaseUrl}/{AccountPath}"), BrowserLaunchMode.External);
            // A browser that is still opening counts as opened.
            return !opening.IsCompleted || opening.Result;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<bool> OpenAsync(Uri uri)
    {
        try
        {
            return await Browser.Default.OpenAsync(uri, BrowserLaunchMode.External);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task AnswerAsync(HttpListenerResponse response, string text)
    {
        var body = Encoding.UTF8.GetBytes(
            $"<!doctype html><meta charset=\"utf-8\"><title>Sign in</title><p>{WebUtility.HtmlEncode(text)}</p>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
