/*
 * Keeps one WebSocket connection per device serial number and hands each complete message to the
 * handlers registered for that device and topic. A device must first be recorded with AddDevice.
 * RegisterTopicHandler can then start RunConnectionAsync for a device that has no connection yet.
 * UnregisterTopicHandler cancels that connection once the device has no handlers left.
 * RunConnectionAsync reconnects after a fixed pause until it is cancelled, and ReceiveAsync joins
 * frames into whole messages before passing them to Dispatch. _lock guards the handler list, the
 * connection table and the last-message cache. Dispatch fills that cache so a handler that
 * registers on a live connection can be replayed the newest message for its topic.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using brireria.Core.Device.Model.Device;
using Base.MessageCenter;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Newtonsoft.Json.Linq;

namespace Brireria.Core.Device.WebSocketChannel;

/// <summary>
/// 设备推送（WebSocket 16675）的唯一入口：每台设备一条长连接，
/// 收到的报文按设备 SN 与主题分发给注册的处理者。
/// </summary>
public class WebSocketManager
{
    /// <summary>
    /// 推送通道的路径
    /// </summary>
    public const string ChannelPath = "/terminal/core/v1/ws";

    /// <summary>
    /// Pause after a failed or dropped connection before the next attempt. Task.Delay gets the
    /// connection token, so cancelling ends the wait at once.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    public static WebSocketManager Instance { get; } = new WebSocketManager();

    /// <summary>
    /// Keyed by Sn, so a later AddDevice with the same Sn replaces the stored model. AddDevice
    /// writes it without taking _lock, which is why it is a concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, DeviceModel> _devices = new();
    /// <summary>
    /// An entry exists from the moment a connection loop is started until it is cancelled,
    /// including the pauses between attempts. RegisterTopicHandler treats that entry as
    /// "connected". Cancelling the source stops that device's RunConnectionAsync loop.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _connections = new();
    private readonly List<TopicHandler> _handlers = new();
    /// <summary>
    /// Newest complete message per device and topic. Dispatch stores it, and it is removed when the
    /// connection drops or is closed.
    /// </summary>
    private readonly Dictionary<(string Sn, MessageTopic Topic), byte[]> _lastMessages = new();
    private readonly object _lock = new();

    /// <summary>
    /// Sn, Topic and Tag together identify a registration for UnregisterTopicHandler. Registering
    /// the same triple twice adds two entries.
    /// </summary>
    private sealed record TopicHandler(string Sn, MessageTopic Topic, Action<string, string, ReadOnlyMemory<byte>> Handler, string Tag);

    /// <summary>
    /// 记录设备的地址，供按 SN 建立连接
    /// </summary>
    public void AddDevice(DeviceModel deviceModel)
    {
        // A null model or an empty Sn is ignored.
        if (!string.IsNullOrEmpty(deviceModel?.Sn))
        {
            _devices[deviceModel.Sn] = deviceModel;
        }
    }

    /// <summary>
    /// 注册设备某主题的处理者；autoConnect 为 true 时设备尚无连接则建立连接。
    /// 连接已在时设备不会重发当前状态，新的处理者先收到该主题在这条连接上的最后一条报文
    /// </summary>
    public void RegisterTopicHandler(string sn, MessageTopic topic, bool autoConnect, Action<string, string, ReadOnlyMemory<byte>> handler, string tag)
    {
        if (string.IsNullOrEmpty(sn) || handler == null)
        {
            return;
        }

        // The replay runs after the lock is released, so the handler does not hold _lock while it
        // works.
        byte[]? last = null;
        lock (_lock)
        {
            _handlers.Add(new TopicHandler(sn, topic, handler, tag));
            // A live connection is reused and only the cached message is replayed. Without
            // autoConnect, or for a device never passed to AddDevice, the handler is only stored
            // and receives messages once another registration starts a connection.
            if (_connections.ContainsKey(sn))
            {
                _lastMessages.TryGetValue((sn, topic), out last);
            }
            else if (autoConnect && _devices.TryGetValue(sn, out var deviceModel))
            {
                var cts = new CancellationTokenSource();
                _connections[sn] = cts;
                // Not awaited. The loop catches its own failures other than cancellation and
                // retries.
                _ = RunConnectionAsync(deviceModel, cts.Token);
            }
        }

        if (last != null)
        {
            // topic.ToString() gives the enum member name, which is the same name Dispatch passes.
            handler(topic.ToString(), sn, last);
        }
    }

    /// <summary>
    /// 注销 SN、主题与标签都相同的处理者；设备不再有处理者时断开连接
    /// </summary>
    public void UnregisterTopicHandler(string sn, MessageTopic topic, string tag)
    {
        lock (_lock)
        {
            // Every matching registration is removed, including duplicates.
            _handlers.RemoveAll(x => x.Sn == sn && x.Topic == topic && x.Tag == tag);
            // The connection closes only when no handler for this Sn remains under any topic.
            // Remove succeeds once, so Cancel and the cache drop happen only once.
            if (!_handlers.Any(x => x.Sn == sn) && _connections.Remove(sn, out var cts))
            {
                cts.Cancel();
                // Clearing here, under the lock and after Cancel, is why the loop skips its own
                // clearing once it sees the cancelled token.
                DropLastMessages(sn);
            }
        }
    }

    /// <summary>
    /// 设备的连接已断或已关：它的最后报文不再是当前状态（调用方持有 _lock）
    /// </summary>
    private void DropLastMessages(string sn)
    {
        foreach (var key in _lastMessages.Keys.Where(x => x.Sn == sn).ToList())
        {
            _lastMessages.Remove(key);
        }
    }

    private async Task RunConnectionAsync(DeviceModel deviceModel, CancellationToken token)
    {
        // The address is taken once, when the loop starts. A later AddDevice for the same Sn does
        // not change a running loop.
        var uri = new Uri($"ws://{deviceModel.IpAddress}:{deviceModel.TerminalEntrancePortWebSocket}{ChannelPath}");
        while (!token.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(uri, token).ConfigureAwait(false);
                NLogHelper.LogInfo(LogModuleType.Device, $"{deviceModel.Sn} WebSocket 已连接 {uri}");
                // ReceiveAsync returns when the device sends Close or the socket leaves the Open
                // state. The loop then clears the cache and waits before reconnecting.
                await ReceiveAsync(socket, deviceModel.Sn, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled token ends the loop without touching the cache, because
                // UnregisterTopicHandler has already dropped it.
                break;
            }
            catch (Exception e)
            {
                // Any other failure, in connecting or receiving, is logged and followed by a
                // retry.
                NLogHelper.LogWarn(LogModuleType.Device, $"{deviceModel.Sn} WebSocket 连接中断 {uri}: {e.Message}");
            }

            // 已取消时退订已清掉缓存，新连接可能已缓存了推送，不再清
            lock (_lock)
            {
                // Checking the token and clearing under the same lock as UnregisterTopicHandler
                // puts this step either wholly before or wholly after that Remove-Cancel-Drop
                // sequence.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                DropLastMessages(deviceModel.Sn);
            }

            try
            {
                await Task.Delay(ReconnectDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, string sn, CancellationToken token)
    {
        // Each read takes at most 8192 bytes. Longer messages arrive as several reads and are
        // collected in message.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            // Cancellation surfaces as an exception, which RunConnectionAsync handles.
            var received = await socket.ReceiveAsync(buffer, token).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                return;
            }

            // Frames are appended until EndOfMessage. Only then is the whole payload dispatched.
            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                Dispatch(sn, message.ToArray());
                // Setting the length back to zero makes the next message start empty while the
                // stream is reused.
                message.SetLength(0);
            }
        }
    }

    /// <summary>
    /// 按报文的 topic 分发；处理者收到的主题名取枚举值的名称。播放状态（play_status）另发到消息中心
    /// </summary>
    private void Dispatch(string sn, byte[] data)
    {
        JObject json;
        try
        {
            // The payload is read as a UTF-8 JSON object. Anything that cannot be parsed is logged
            // and dropped.
            json = JObject.Parse(System.Text.Encoding.UTF8.GetString(data));
        }
        catch (Exception e)
        {
            NLogHelper.LogWarn(LogModuleType.Device, $"{sn} WebSocket 报文无法解析: {e.Message}");
            return;
        }

        // A missing topic, or a name that is not a MessageTopic member, drops the message without
        // a log. For example, "play_status" maps to MessageTopic.play_status.
        if (!Enum.TryParse(json.Value<string>("topic"), out MessageTopic topic))
        {
            return;
        }

        // A play_status message with a data object also goes to the message center with its Sn
        // filled in. Without data, only the handlers receive it.
        if (topic == MessageTopic.play_status && json["data"]?.ToObject<WSPlayEvent>() is { } playEvent)
        {
            playEvent.Sn = sn;
            // Publishing is queued through UiDispatcherProvider.Post instead of running inside the
            // receive loop.
            UiDispatcherProvider.Post(() => MessageCenter.Instance.Publish(this, new MessageEventArgs("DEVICE_PLAY_STATUS_CHANGED", playEvent)));
        }

        List<TopicHandler> handlers;
        lock (_lock)
        {
            // The cache is updated even when no handler listens, so a later registration on this
            // connection can replay it.
            _lastMessages[(sn, topic)] = data;
            // The matching handlers are copied under the lock so they can run without it, and may
            // register or unregister while they run.
            handlers = _handlers.Where(x => x.Sn == sn && x.Topic == topic).ToList();
        }

        foreach (var item in handlers)
        {
            try
            {
                // Each handler is isolated. An exception is logged, the remaining handlers still
                // run, and the receive loop goes on.
                item.Handler(topic.ToString(), sn, data);
            }
            catch (Exception e)
            {
                NLogHelper.LogError(LogModuleType.Device, $"{sn} {topic} 处理推送异常", e);
            }
        }
    }
}
