/*
 * Listens on one local address and port and accepts any number of connections. Each connection is
 * read as UTF-8 lines, and every non-blank line goes to the message callback with the sender's IP.
 * Start binds, fires onServerStart and launches an accept loop. Each accepted client gets its own
 * read task, so the message callback can run concurrently for different clients. Stop and Dispose
 * cancel the shared token, which ends both the accept loop and any pending reads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Log;

namespace Brireria.Base.Network;

/// <summary>
/// 本机的 TCP 服务：设备连上来后按行发送 JSON 消息，每条消息连同设备的 IP 交给回调
/// </summary>
public class TcpServer : IDisposable
{
    private readonly string _localIp;
    private readonly Action<string, string> _onMessageReceived;
    private readonly Action? _onServerStart;
    private readonly Action? _onServerError;
    private readonly Action? _onClientConnected;
    private readonly Action? _onClientDisconnected;
    private TcpListener? _listener;
    private CancellationTokenSource? _cancellation;

    public TcpServer(string localIp, int port, Action<string, string> onMessageReceived, Action? onServerStart = null,
        Action? onServerError = null, Action? onClientConnected = null, Action? onClientDisconnected = null)
    {
        _localIp = localIp;
        Port = port;
        _onMessageReceived = onMessageReceived;
        _onServerStart = onServerStart;
        _onServerError = onServerError;
        _onClientConnected = onClientConnected;
        _onClientDisconnected = onClientDisconnected;
    }

    public int Port { get; }

    /// <summary>
    /// 开始监听；端口无法绑定时抛出 SocketException
    /// </summary>
    public void Start()
    {
        // Listener.Start throws before any token or callback is touched if the address or port
        // cannot be bound.
        _listener = new TcpListener(IPAddress.Parse(_localIp), Port);
        _listener.Start();
        _cancellation = new CancellationTokenSource();
        NLogHelper.LogInfo(LogModuleType.Network, $"TcpServer 监听 {_localIp}:{Port}");
        _onServerStart?.Invoke();
        _ = AcceptAsync(_listener, _cancellation.Token);
    }

    public void Stop()
    {
        // Cancelling first lets the accept loop see the token as cancelled, so the exception from
        // stopping the listener is not reported as a server error.
        _cancellation?.Cancel();
        _listener?.Stop();
        _listener = null;
    }

    public void Dispose()
    {
        Stop();
        // After Dispose, a later Start creates a fresh listener and token.
        _cancellation?.Dispose();
        _cancellation = null;
    }

    private async Task AcceptAsync(TcpListener listener, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Every client's read task shares this token, so Stop also ends reads in progress.
                var client = await listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                _ = ReadClientAsync(client, token);
            }
        }
        catch (Exception e) when (e is OperationCanceledException || e is ObjectDisposedException || e is SocketException)
        {
            // Only an unexpected stop, such as a socket failure while not cancelled, is logged and
            // reported through onServerError; accepting does not resume.
            if (!token.IsCancellationRequested)
            {
                NLogHelper.LogError(LogModuleType.Network, $"TcpServer {_localIp}:{Port} 停止接受连接", e);
                _onServerError?.Invoke();
            }
        }
    }

    private async Task ReadClientAsync(TcpClient client, CancellationToken token)
    {
        // Read once up front so the IP stays available for logging after the socket closes.
        string clientIp = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.ToString();
        _onClientConnected?.Invoke();
        try
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            {
                string? line;
                // ReadLineAsync returns null when the client closes its side, which ends the loop
                // normally.
                while ((line = await reader.ReadLineAsync(token).ConfigureAwait(false)) != null)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        _onMessageReceived(clientIp, line);
                    }
                }
            }
        }
        catch (Exception e) when (e is OperationCanceledException || e is IOException || e is ObjectDisposedException)
        {
            // Cancellation, read errors and disposal end the connection quietly at info level;
            // other exceptions, including ones from the message callback, leave the unobserved
            // task faulted after the finally block runs.
            NLogHelper.LogInfo(LogModuleType.Network, $"TcpServer {clientIp} 连接结束: {e.Message}");
        }
        finally
        {
            // Runs on every ending: a normal close, a caught error or an uncaught exception.
            _onClientDisconnected?.Invoke();
        }
    }
}
