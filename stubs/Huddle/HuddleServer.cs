// Stands in for the Huddle library (Huddle.Server): the server itself, on ASP.NET Core's Kestrel.
// It listens on HUDDLE_ADDRESS (default: this machine's network address, else loopback) and
// HUDDLE_PORT (default 0: a free port), answers the mapped routes, and holds the clients
// connected at /{name} over WebSocket for messages.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Huddle.Server.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Huddle.Server;

internal sealed class HuddleServer : IMobileServer, IDisposable
{
    public const string AddressSetting = "HUDDLE_ADDRESS";
    public const string PortSetting = "HUDDLE_PORT";

    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(10);

    private readonly string _name;
    private readonly bool _messaging;
    private readonly Dictionary<(string Method, string Path), Func<RequestContext, Task<ResponseInformation>>>? _routes;
    private readonly IServiceProvider _services;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, Client> _clients = new();
    private readonly HttpApiState? _httpApi;
    private readonly SemaphoreSlim _startGate = new(1, 1);
    private WebApplication? _web;

    public HuddleServer(
        string name, bool messaging,
        Dictionary<(string Method, string Path), Func<RequestContext, Task<ResponseInformation>>>? routes,
        IServiceProvider services)
    {
        _name = name;
        _messaging = messaging;
        _routes = routes;
        _services = services;
        _logger = services.GetService<ILoggerFactory>()?.CreateLogger("Huddle.Server") ?? NullLogger.Instance;
        _httpApi = routes is null ? null : new HttpApiState();
        IpAddress = ListenAddress().ToString();
    }

    public string? IpAddress { get; }

    public IHttpApi? HttpApi => _httpApi;

    public async Task StartAsync()
    {
        await _startGate.WaitAsync();
        try
        {
            if (_web is not null) return;
            var address = IPAddress.Parse(IpAddress!);
            var port = ListenPort();
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                ApplicationName = _name,
                ContentRootPath = AppContext.BaseDirectory,
            });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, port));
            var web = builder.Build();
            if (_messaging) web.UseWebSockets();
            web.Run(HandleAsync);
            await web.StartAsync();
            _web = web;
            if (_httpApi is not null)
            {
                _httpApi.IpAddress = IpAddress;
                _httpApi.Port = new Uri(web.Urls.First()).Port;
                _httpApi.IsRunning = true;
            }
            _logger.LogInformation("Huddle: {Name} listens on {Urls}", _name, string.Join(", ", web.Urls));
        }
        finally
        {
            _startGate.Release();
        }
    }

    public async Task<MessageSendResult> SendMessageToClientsAsync(string message)
    {
        if (!_messaging) throw new InvalidOperationException("Messaging was not added (AddMessaging).");
        var bytes = Encoding.UTF8.GetBytes(message ?? string.Empty);
        var failed = new ConcurrentBag<string>();
        await Task.WhenAll(_clients.Select(async pair =>
        {
            var client = pair.Value;
            try
            {
                using var timeout = new CancellationTokenSource(SendTimeout);
                await client.Gate.WaitAsync(timeout.Token);
                try
                {
                    await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token);
                }
                finally
                {
                    client.Gate.Release();
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
            {
                failed.Add(pair.Key);
            }
        }));
        return new MessageSendResult([.. failed]);
    }

    public void Dispose()
    {
        var web = _web;
        _web = null;
        if (_httpApi is not null) _httpApi.IsRunning = false;
        web?.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private async Task HandleAsync(HttpContext http)
    {
        var path = http.Request.Path.Value ?? string.Empty;
        if (_messaging && string.Equals(path, "/" + _name, StringComparison.OrdinalIgnoreCase))
        {
            await HoldClientAsync(http);
            return;
        }

        var method = http.Request.Method.ToUpperInvariant();
        if (_routes is null || !_routes.TryGetValue((method, path), out var handler))
        {
            var pathKnown = _routes?.Keys.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase)) == true;
            http.Response.StatusCode = pathKnown ? StatusCodes.Status405MethodNotAllowed : StatusCodes.Status404NotFound;
            return;
        }

        var aborted = http.RequestAborted;
        string body;
        using (var reader = new StreamReader(http.Request.Body, Encoding.UTF8))
            body = await reader.ReadToEndAsync(aborted);
        var query = http.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString(), StringComparer.OrdinalIgnoreCase);
        var headers = http.Request.Headers.ToDictionary(h => h.Key, h => h.Value.ToString(), StringComparer.OrdinalIgnoreCase);

        ResponseInformation response;
        await using (var scope = _services.CreateAsyncScope())
        {
            try
            {
                response = await handler(new RequestContext(
                    scope.ServiceProvider, new RequestInformation(query, headers, body), aborted));
            }
            catch (OperationCanceledException) when (aborted.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Huddle: {Method} {Path} failed", method, path);
                http.Response.StatusCode = StatusCodes.Status500InternalServerError;
                return;
            }
        }

        await WriteAsync(http, response, aborted);
    }

    private static async Task WriteAsync(HttpContext http, ResponseInformation response, CancellationToken aborted)
    {
        http.Response.StatusCode = (int)response.StatusCode;
        if (!string.IsNullOrEmpty(response.ContentType))
            http.Response.ContentType = response.ContentType;

        if (response.Content is { } stream)
        {
            await using (stream)
            {
                var length = response.ContentLength ?? (stream.CanSeek ? stream.Length - stream.Position : (long?)null);
                http.Response.ContentLength = length;
                await http.Response.StartAsync(aborted);
                await CopyAsync(stream, http.Response.Body, length, aborted);
            }
            return;
        }

        if (response.Body.Length > 0)
        {
            var bytes = Encoding.UTF8.GetBytes(response.Body);
            http.Response.ContentLength = bytes.Length;
            await http.Response.Body.WriteAsync(bytes, aborted);
        }
    }

    private static async Task CopyAsync(Stream from, Stream to, long? length, CancellationToken ct)
    {
        var buffer = new byte[81920];
        var left = length ?? long.MaxValue;
        while (left > 0)
        {
            var read = await from.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
            if (read == 0) break;
            await to.WriteAsync(buffer.AsMemory(0, read), ct);
            left -= read;
        }
    }

    /// <summary>Keeps a client connected for messages until it closes or goes away.</summary>
    private async Task HoldClientAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var id = $"{http.Connection.RemoteIpAddress}:{http.Connection.RemotePort}";
        var client = new Client(socket);
        _clients[id] = client;
        try
        {
            // What clients send is not read; only their closing is watched for.
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, http.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
        }
        finally
        {
            _clients.TryRemove(new KeyValuePair<string, Client>(id, client));
        }
    }

    private static IPAddress ListenAddress()
    {
        var setting = Environment.GetEnvironmentVariable(AddressSetting);
        if (!string.IsNullOrWhiteSpace(setting))
            return IPAddress.Parse(setting.Trim());
        return NetworkAddress() ?? IPAddress.Loopback;
    }

    private static int ListenPort()
    {
        var setting = Environment.GetEnvironmentVariable(PortSetting);
        if (string.IsNullOrWhiteSpace(setting)) return 0;
        return int.TryParse(setting.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) && port is >= 0 and <= 65535
            ? port
            : throw new FormatException($"{PortSetting} is not a port: {setting}");
    }

    /// <summary>The IPv4 address of the first running network interface with a gateway (what a phone on the same network reaches).</summary>
    private static IPAddress? NetworkAddress()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetIPProperties())
                .OrderByDescending(p => p.GatewayAddresses.Count > 0)
                .SelectMany(p => p.UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    private sealed class Client(WebSocket socket)
    {
        public WebSocket Socket { get; } = socket;
        public SemaphoreSlim Gate { get; } = new(1, 1);
    }

    private sealed class HttpApiState : IHttpApi
    {
        public string? IpAddress { get; set; }
        public int Port { get; set; }
        public bool IsRunning { get; set; }
    }
}
