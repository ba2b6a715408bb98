// Stands in for the Huddle library (Huddle.Server): the running server as the app sees it.
namespace Huddle.Server;

public interface IMobileServer
{
    /// <summary>The address the server is reached at (the HUDDLE_ADDRESS setting, else this machine's network address).</summary>
    string? IpAddress { get; }

    /// <summary>The HTTP API, or null when none was added.</summary>
    IHttpApi? HttpApi { get; }

    /// <summary>Sends a text message to every client connected for messages.</summary>
    Task<MessageSendResult> SendMessageToClientsAsync(string message);
}

public interface IHttpApi
{
    /// <summary>The address it listens on, once running.</summary>
    string? IpAddress { get; }

    /// <summary>The port it listens on, once running; otherwise 0.</summary>
    int Port { get; }

    bool IsRunning { get; }
}

/// <summary>The clients a message did not reach, by their remote address and port.</summary>
public sealed record MessageSendResult(string[] UnableToSendTo);
