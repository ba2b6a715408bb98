// Stands in for the remote account server that the app's BackroomClient and AppSignIn call.
// It answers as an account server with no paid user would: it holds no accounts and signs no
// one in, so every call that needs a session (token refresh, entitlement, projection, staff
// projection, the designers, faces) is refused with the contracts' error envelope and code,
// and a link code is never issued. It makes no key and never answers with a pass. Given a
// minimum version, it refuses older builds (by their version header) as too old.
using System.Net;
using IxreVia.Contracts.Auth;
using IxreVia.Contracts.Desktop;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AccountServer;

public static class StandInAccountServer
{
    /// <summary>The code this server gives a call that has no session it knows.</summary>
    public const string SignedOutCode = "signed_out";

    // Every route that needs a signed-in session, by method.
    private static readonly (string Method, string Pattern)[] SessionRoutes =
    [
        ("GET",  "/desktop/entitlement"),
        ("POST", "/desktop/projection"),
        ("POST", "/desktop/trajectory"),
        ("POST", "/desktop/staff-projection"),
        ("POST", "/desktop/build/{kind}"),
        ("POST", "/faces/draw"),
        ("POST", "/faces/jobs"),
        ("GET",  "/faces/jobs/{id}"),
        ("GET",  "/faces/bundles/{**rest}"),
    ];

    /// <summary>
    /// The server, not yet started, listening on <paramref name="url"/> (port 0 picks a free
    /// one). With <paramref name="minVersion"/>, builds older than it are refused as too old.
    /// </summary>
    public static WebApplication Create(string url, string? minVersion = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var minimum = minVersion is null ? null : ParseVersion(minVersion)
            ?? throw new ArgumentException($"'{minVersion}' is not a version.", nameof(minVersion));

        // The native client names its version on every call; a browser sends none and is let by.
        app.Use(async (context, next) =>
        {
            if (minimum is not null
                && context.Request.Headers.TryGetValue(DesktopHeaders.AppVersion, out var sent)
                && (ParseVersion(sent.ToString()) is not { } version || version < minimum))
            {
                await ErrorAsync(context, HttpStatusCode.UpgradeRequired, DesktopHeaders.UpdateRequiredCode,
                    $"This version ({sent}) is too old; {minimum} or later is needed. Update the app.");
                return;
            }
            await next(context);
        });

        app.MapGet("/", Page);
        app.MapGet("/account", Page);
        app.MapGet("/link", Page);

        // No session was ever issued here, so no refresh token is known.
        app.MapPost("/auth/refresh", (HttpContext context) => ErrorAsync(context, HttpStatusCode.Unauthorized,
            SignedOutCode, "This session is not known here. Sign in again."));
        // No link was ever confirmed here, so no link code is known.
        app.MapPost("/auth/companion/exchange", (HttpContext context) => ErrorAsync(context, HttpStatusCode.BadRequest,
            AuthErrorCodes.InvalidCredentials, "This link code was never issued."));

        foreach (var (method, pattern) in SessionRoutes)
            app.MapMethods(pattern, [method], NoSession);

        app.MapFallback((HttpContext context) => ErrorAsync(context, HttpStatusCode.NotFound, "not_found", "Not found."));
        return app;
    }

    /// <summary>The addresses a started server listens on.</summary>
    public static IReadOnlyList<string> Addresses(WebApplication app)
        => app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
               .Features.Get<IServerAddressesFeature>()?.Addresses.ToList() ?? [];

    private static Task NoSession(HttpContext context)
        => ErrorAsync(context, HttpStatusCode.Unauthorized, SignedOutCode,
            context.Request.Headers.Authorization.Count == 0
                ? "Not signed in. Sign in with an account that holds the pass."
                : "This session is not known here. Sign in again.");

    private static IResult Page() => Results.Content(
        "<!doctype html><meta charset=\"utf-8\"><title>Account</title>" +
        "<p>This is a local stand-in for the account server. It holds no accounts: no one can sign in, " +
        "and no pass or subscription can be bought here.</p>",
        "text/html; charset=utf-8");

    private static Task ErrorAsync(HttpContext context, HttpStatusCode status, string code, string message)
    {
        context.Response.StatusCode = (int)status;
        return context.Response.WriteAsJsonAsync(new ApiError(code, message));
    }

    // "1.2.3", "1.2.3-beta" and "1.2.3+abc" read as 1.2.3; anything else is not a version.
    private static Version? ParseVersion(string text)
    {
        var core = text.Split('-', '+')[0].Trim();
        if (!Version.TryParse(core.Contains('.') ? core : core + ".0", out var version))
            return null;
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
    }
}
