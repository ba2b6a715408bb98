// Stands in for the Huddle library (Huddle.Server): what a route handler gets for one request.
namespace Huddle.Server.Models;

public sealed class RequestContext(IServiceProvider serviceProvider, RequestInformation request, CancellationToken aborted)
{
    /// <summary>The services of a scope made for this request, over the app's own services.</summary>
    public IServiceProvider ServiceProvider { get; } = serviceProvider;

    public RequestInformation Request { get; } = request;

    /// <summary>Cancelled when the client goes away.</summary>
    public CancellationToken Aborted { get; } = aborted;
}

public sealed class RequestInformation(
    IReadOnlyDictionary<string, string> queryString, IReadOnlyDictionary<string, string> headers, string body)
{
    /// <summary>Query values by name (names ignore case); a name given twice keeps its values joined by commas.</summary>
    public IReadOnlyDictionary<string, string> QueryString { get; } = queryString;

    /// <summary>Request headers by name (names ignore case).</summary>
    public IReadOnlyDictionary<string, string> Headers { get; } = headers;

    /// <summary>The body read as UTF-8 text; empty when there is none.</summary>
    public string Body { get; } = body;
}
