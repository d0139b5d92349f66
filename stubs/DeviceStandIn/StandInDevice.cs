// Stand-in for an LED controller (a device), not the device's software. It listens on the loopback
// address and ports of its settings: HTTPS (self-signed certificate made at start) for the JSON requests
// under /terminal/core/v1/, and a plain WebSocket for pushes (network state, GPS, play state). Its state
// lives in memory (DeviceState).
// When asked, it connects back to the PC's live-log server (loopback only) and sends its log lines,
// and it runs an upgrade in timed steps: download (OTA), install, restart, back with the new version.
using System.Net;
using System.Net.Sockets;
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
    private TcpClient _logClient;

    private StandInDevice(StandInSettings settings, WebApplication app)
    {
        Settings = settings;
        State = new DeviceState(settings);
        _app = app;
        State.NetworkChanged += () => _ = PushAsync("device_net", State.Get("network/netstate"));
        State.PlayChanged += e => _ = PushAsync("play_status", e);
        State.LogChanged += () => _ = Task.Run(UpdateLogConnectionAsync);
        State.UpgradeStarted += (statePath, command) => _ = Task.Run(() => RunUpgradeAsync(statePath, command));
    }

    public StandInSettings Settings { get; }

    /// <summary>The device's state; tests may change it.</summary>
    public DeviceState State { get; }

    public static async Task<StandInDevice> StartAsync(StandInSettings settings)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var address = IPAddress.Parse(settings.Address);
        if (!IPAddress.IsLoopback(address))
        {
            throw new ArgumentException($"The stand-in answers on loopback only, not on {settings.Address}.");
        }

        var certificate = CreateCertificate(settings.Address);
        builder.WebHost.ConfigureKestrel(options =>
        {
            // Upgrade packages come as one request body, of any size.
            options.Limits.MaxRequestBodySize = null;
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
        _logClient?.Dispose();
        // A controller that stops drops its push sockets at once.
        lock (_sockets)
        {
            _sockets.ForEach(socket => socket.Abort());
        }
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

        if (State.IsRestarting)
        {
            context.Abort();
            return;
        }

        string path = (string)context.Request.RouteValues["path"];
        JsonNode body = null;
        if (context.Request.ContentType == "application/octet-stream")
        {
            // A file: the state keeps its md5 and size.
            using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
            var buffer = new byte[81920];
            long size = 0;
            int read;
            while ((read = await context.Request.Body.ReadAsync(buffer)) > 0)
            {
                md5.AppendData(buffer, 0, read);
                size += read;
            }

            body = new JsonObject { ["md5"] = Convert.ToHexStringLower(md5.GetHashAndReset()), ["size"] = size };
        }
        else
        {
            using var reader = new StreamReader(context.Request.Body);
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

        if (State.IsRestarting)
        {
            context.Abort();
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

    /// <summary>
    /// Connects to the PC's live-log server that traffic/log names and sends each of traffic/logLines
    /// as one line of JSON with the time; without a server, closes the connection.
    /// </summary>
    private async Task UpdateLogConnectionAsync()
    {
        _logClient?.Dispose();
        _logClient = null;
        var target = State.Get("traffic/log");
        if (target == null || !IPAddress.TryParse((string)target["serverIp"], out var serverIp) || !IPAddress.IsLoopback(serverIp))
        {
            return;
        }

        try
        {
            var client = new TcpClient();
            await client.ConnectAsync(serverIp, (int)target["serverPort"]);
            _logClient = client;
            var stream = client.GetStream();
            foreach (var line in State.Get("traffic/logLines").AsArray())
            {
                line["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                await stream.WriteAsync(Encoding.UTF8.GetBytes(line.ToJsonString() + "\n"));
            }
        }
        catch (Exception e) when (e is SocketException || e is IOException || e is ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// An upgrade in steps of UpgradeStepMs: an OTA download 0..100, the install 0..100 (failing half
    /// way with errorCode upgrade/failCode when that is set), installed, then a restart of RestartMs
    /// after which the device answers with the command's version. An app (packageType 1) installs at once.
    /// </summary>
    private async Task RunUpgradeAsync(string statePath, JsonNode command)
    {
        if ((int?)command?["packageType"] == 1)
        {
            return;
        }

        async Task Report(int state, int progress, JsonObject more = null)
        {
            var node = more ?? new JsonObject();
            node["state"] = state;
            node["progress"] = progress;
            State.Set(statePath, node);
            await Task.Delay(Settings.UpgradeStepMs);
        }

        if (statePath.Contains("/ota/"))
        {
            for (int progress = 0; progress <= 100; progress += 25)
            {
                await Report(1, progress);
            }
        }

        var failCode = State.Get("upgrade/failCode");
        for (int progress = 0; progress <= 100; progress += 25)
        {
            if (failCode != null && progress >= 50)
            {
                State.Set(statePath, new JsonObject { ["state"] = 4, ["progress"] = progress, ["errorCode"] = failCode.DeepClone(), ["description"] = "install failed" });
                return;
            }

            await Report(2, progress);
        }

        await Report(3, 100);
        State.Set((bool?)command["isSystemPackage"] == true ? "sys/version/systemVersion" : "sys/version/terminalMainVersion", command["version"]);
        State.IsRestarting = true;
        WebSocket[] sockets;
        lock (_sockets)
        {
            sockets = _sockets.ToArray();
        }

        foreach (var socket in sockets)
        {
            socket.Abort();
        }

        await Task.Delay(Settings.RestartMs);
        State.Set(statePath, new JsonObject { ["state"] = 0, ["progress"] = 0 });
        State.IsRestarting = false;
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
