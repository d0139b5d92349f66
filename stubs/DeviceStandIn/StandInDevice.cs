// Stand-in for an LED controller (a device), not the device's software. It listens on the address
// and ports of its settings: HTTPS (self-signed certificate made at start) for the JSON requests
// under /terminal/core/v1/, and a plain WebSocket for pushes. Its state lives in memory (DeviceState).
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace DeviceStandIn;

public sealed class StandInDevice : IAsyncDisposable
{
    public const string ApiRoot = "/terminal/core/v1/";
    public const string ChannelPath = "/terminal/core/v1/ws";

    private readonly WebApplication _app;
    private readonly List<WebSocket> _sockets = new();

    private StandInDevice(StandInSettings settings, WebApplication app)
    {
        Settings = settings;
        State = new DeviceState(settings);
        _app = app;
        State.NetworkChanged += () => _ = PushAsync("device_net", State.Get("network/netstate"));
    }

    public StandInSettings Settings { get; }

    /// <summary>The device's state; tests may change it.</summary>
    public DeviceState State { get; }

    public static async Task<StandInDevice> StartAsync(StandInSettings settings)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var address = IPAddress.Parse(settings.Address);
        var certificate = CreateCertificate(settings.Address);
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Listen(address, settings.HttpsPort, listen => listen.UseHttps(certificate));
            options.Listen(address, settings.WebSocketPort);
        });
        var app = builder.Build();
        var device = new StandInDevice(settings, app);
        app.UseWebSockets();
        app.Map(ApiRoot + "{**path}", device.HandleRequestAsync);
        app.Map(ChannelPath, device.HandleChannelAsync);
        await app.StartAsync();
        return device;
    }

    /// <summary>Completes when the process is asked to stop (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private async Task HandleRequestAsync(HttpContext context)
    {
        if (context.Connection.LocalPort != Settings.HttpsPort)
        {
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        string path = (string)context.Request.RouteValues["path"];
        JsonNode body = null;
        using (var reader = new StreamReader(context.Request.Body))
        {
            string text = await reader.ReadToEndAsync();
            if (!string.IsNullOrWhiteSpace(text))
            {
                body = JsonNode.Parse(text);
            }
        }

        var query = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var reply = State.Handle(path, body, query);
        context.Response.ContentType = "application/json";
        await context.Response.WriteAsync(new JsonObject
        {
            ["code"] = reply.Code,
            ["message"] = reply.Message,
            ["data"] = reply.Data
        }.ToJsonString());
    }

    private async Task HandleChannelAsync(HttpContext context)
    {
        if (context.Connection.LocalPort != Settings.WebSocketPort || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        lock (_sockets)
        {
            _sockets.Add(socket);
        }

        // The current network state and position on connect, like a controller does.
        await SendAsync(socket, "device_net", State.Get("network/netstate"));
        await SendAsync(socket, "gps_message", State.Get("network/gps"));
        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException || e is WebSocketException)
        {
        }
        finally
        {
            lock (_sockets)
            {
                _sockets.Remove(socket);
            }
        }
    }

    private async Task PushAsync(string topic, JsonNode data)
    {
        WebSocket[] sockets;
        lock (_sockets)
        {
            sockets = _sockets.ToArray();
        }

        foreach (var socket in sockets)
        {
            await SendAsync(socket, topic, data);
        }
    }

    private async Task SendAsync(WebSocket socket, string topic, JsonNode data)
    {
        if (data == null)
        {
            return;
        }

        var message = new JsonObject { ["topic"] = topic, ["sn"] = Settings.Sn, ["data"] = data };
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
        {
        }
    }

    private static X509Certificate2 CreateCertificate(string address)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={address}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Parse(address));
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}
