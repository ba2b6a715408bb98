// Stands in for the Huddle library (Huddle.Server): what a route handler answers.
using System.Net;

namespace Huddle.Server.Models;

public sealed class ResponseInformation(HttpStatusCode statusCode, string body, string contentType)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    /// <summary>The text sent, when no stream is; empty sends nothing.</summary>
    public string Body { get; } = body;

    public string ContentType { get; } = contentType;

    /// <summary>A stream sent instead of the body, from where it stands; disposed once sent.</summary>
    public Stream? Content { get; init; }

    /// <summary>How many bytes of the stream are sent.</summary>
    public long? ContentLength { get; init; }
}
