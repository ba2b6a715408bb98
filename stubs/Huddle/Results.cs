// Stands in for the Huddle library (Huddle.Server): the usual answers of a route handler.
using System.Net;
using System.Text.Json;
using Huddle.Server.Models;

namespace Huddle.Server;

public static class Results
{
    private const string Json = "application/json";

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>The value as JSON (web defaults: camelCase names).</summary>
    public static ResponseInformation Ok<T>(T value) =>
        new(HttpStatusCode.OK, JsonSerializer.Serialize(value, Web), Json);

    /// <summary>Text that is already JSON, sent as it is.</summary>
    public static ResponseInformation Ok(string json) => new(HttpStatusCode.OK, json, Json);

    public static ResponseInformation BadRequest() => new(HttpStatusCode.BadRequest, string.Empty, string.Empty);

    /// <summary>The next <paramref name="length"/> bytes of the stream.</summary>
    public static ResponseInformation Stream(Stream content, string contentType, long length) =>
        new(HttpStatusCode.OK, string.Empty, contentType) { Content = content, ContentLength = length };
}
