// Stands in for the Huddle library (Huddle.Server): registering a server, its messaging and its HTTP routes.
using Huddle.Server.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Huddle.Server;

public static class HuddleServiceCollectionExtensions
{
    /// <summary>Starts describing a server; <c>Server.Build()</c> registers it as <see cref="IMobileServer"/>.</summary>
    public static HuddleBuilder AddHuddle(this IServiceCollection services, string name)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return new HuddleBuilder(services, name);
    }
}

public sealed class HuddleBuilder
{
    internal HuddleBuilder(IServiceCollection services, string name)
    {
        Services = services;
        Name = name;
        Server = new HuddleServerBuilder(this);
    }

    internal IServiceCollection Services { get; }
    internal string Name { get; }
    internal bool Messaging { get; private set; }

    public HuddleServerBuilder Server { get; }

    /// <summary>Lets clients connect for messages (a WebSocket at <c>/{name}</c>).</summary>
    public HuddleBuilder AddMessaging()
    {
        Messaging = true;
        return this;
    }
}

public sealed class HuddleServerBuilder
{
    private readonly HuddleBuilder _huddle;

    internal HuddleServerBuilder(HuddleBuilder huddle) => _huddle = huddle;

    internal HttpApiBuilder? HttpApi { get; private set; }

    public HttpApiBuilder AddHttpApi() => HttpApi ??= new HttpApiBuilder(this);

    /// <summary>Registers the server; <c>MauiApp.StartHuddle()</c> starts it.</summary>
    public void Build()
    {
        var name = _huddle.Name;
        var messaging = _huddle.Messaging;
        var routes = HttpApi?.Routes;
        _huddle.Services.AddSingleton<IMobileServer>(sp => new HuddleServer(name, messaging, routes, sp));
    }
}

public sealed class HttpApiBuilder
{
    internal HttpApiBuilder(HuddleServerBuilder server) => Server = server;

    internal Dictionary<(string Method, string Path), Func<RequestContext, Task<ResponseInformation>>> Routes { get; } =
        new(RouteComparer.Instance);

    public HuddleServerBuilder Server { get; }

    public HttpApiBuilder MapGet(string path, Func<RequestContext, Task<ResponseInformation>> handler) =>
        Map("GET", path, handler);

    public HttpApiBuilder MapPost(string path, Func<RequestContext, Task<ResponseInformation>> handler) =>
        Map("POST", path, handler);

    private HttpApiBuilder Map(string method, string path, Func<RequestContext, Task<ResponseInformation>> handler)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(handler);
        Routes.Add((method, path), handler);
        return this;
    }

    /// <summary>Paths match ignoring case, as in ASP.NET Core routing.</summary>
    internal sealed class RouteComparer : IEqualityComparer<(string Method, string Path)>
    {
        public static readonly RouteComparer Instance = new();

        public bool Equals((string Method, string Path) x, (string Method, string Path) y) =>
            x.Method == y.Method && string.Equals(x.Path, y.Path, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((string Method, string Path) route) =>
            HashCode.Combine(route.Method, StringComparer.OrdinalIgnoreCase.GetHashCode(route.Path));
    }
}
