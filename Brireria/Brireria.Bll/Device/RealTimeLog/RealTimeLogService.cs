/*
 * Runs one TCP log listener per device, turns each incoming JSON log message into a timestamped,
 * typed entry, and hands it to a single callback keyed by device serial or by client address. Two
 * concurrent maps hold the shared state: serial to listener, filled by CreateTcpServerForDevice,
 * and serial to address, filled by RegisterDevice. OnTcpMessageReceived reads the address map to
 * decide which device an entry belongs to. UnregisterDevice clears both maps, after which messages
 * from that address are dropped. SetDeviceModel must run before the start and stop log-socket
 * commands can reach a device; clear-log posts through GatewayProtocol instead.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using brireria.Core.Device;
using Brireria.Core.Device.Control.JTTraffic;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.Device.RealTimeLog;

/// <summary>
/// 日志类型枚举
/// </summary>
public enum LogType
{
    /// <summary>
    /// The numbers match the JSON "type" field; 0 and 1 get an address and direction prefix plus a
    /// hex payload, and every other value, including numbers outside this enum, is rendered as a
    /// string log.
    /// </summary>
    TCP = 0,
    UDP = 1,
    SerialPort = 2,
    Sensor = 3,
    Lora = 4,
}

/// <summary>
/// 实时日志条目
/// </summary>
public class RealTimeLogEntry
{
    /// <summary>
    /// 日志消息
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// 时间戳
    /// </summary>
    public DateTime Timestamp { get; set; }

    /// <summary>
    /// 日志类型
    /// </summary>
    public LogType Type { get; set; }

    /// <summary>
    /// 完整日志文本（用于日志记录）
    /// </summary>
    public string FullText => $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] {GetTypeString()}: {Message}";

    /// <summary>
    /// Serial port and sensor labels come from the resource dictionary, with the Chinese text as
    /// fallback; a numeric type with no enum name (for example 9 cast from JSON) falls through to
    /// "INFO".
    /// </summary>
    private string GetTypeString() =>
        Type switch
        {
            LogType.TCP => "TCP",
            LogType.UDP => "UDP",
            LogType.SerialPort => ResourceDictionaryManager.GetResource("Debugging_SerialPort", "串口"),
            LogType.Sensor => ResourceDictionaryManager.GetResource("Debugging_Sensor", "传感器"),
            LogType.Lora => "Lora",
            _ => "INFO"
        };
}

/// <summary>
/// 实时日志服务（底层服务）
/// 设计说明：
/// 1. 负责TCP服务器监听和JSON解析
/// 2. 维护设备IP映射（用于根据IP查找设备SN）
/// 3. 提供日志回调机制
/// 
/// SN与IP的关系说明：
/// - SN（设备序列号）是设备的唯一标识，不随IP改变
/// - IP地址可能因网络配置变化而改变
/// - 注册时建立映射 SN -> IP，收到日志时根据来源IP查找对应的SN
/// - 回调参数为SN；找不到SN但IP已登记时，回调参数为IP
/// </summary>
public class RealTimeLogService
{
    /// <summary>
    /// 单例实例
    /// </summary>
    private static readonly RealTimeLogService _instance = new();
    /// <summary>
    /// All device listeners, maps and the callback live on this one instance, so registrations made
    /// anywhere in the app are seen by every caller.
    /// </summary>
    public static RealTimeLogService Instance => _instance;

    /// <summary>
    /// 设备SN到IP的映射表（用于根据IP查找设备SN）
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _deviceIpMap = new();

    /// <summary>
    /// 设备SN到TcpServer的映射表（每个设备独立的TCP服务器实例）
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpServer> _deviceTcpServers = new();

    /// <summary>
    /// 设备模型（用于发送控制命令）
    /// </summary>
    private DeviceModel? _deviceModel;

    /// <summary>
    /// JT Repository（用于发送控制命令）
    /// </summary>
    private IJTRepository? _jtRepository;

    /// <summary>
    /// 日志接收回调（参数可能是SN或IP）
    /// </summary>
    private Action<string, RealTimeLogEntry>? _onLogReceivedCallback;

    private RealTimeLogService()
    {
        // 私有构造函数，确保单例
    }

    /// <summary>
    /// 设置设备模型
    /// </summary>
    public void SetDeviceModel(DeviceModel deviceModel)
    {
        // Each call replaces both the model and the repository, so the most recently set device is
        // the target of every later start or stop command, whichever device's listener is running.
        _deviceModel = deviceModel;
        
        // 创建DeviceControlRepositories实例以获取JTRepository
        var repositories = new DeviceControlRepositories(_deviceModel);
        // The start and stop commands go through this JT repository, built from a new
        // DeviceControlRepositories around the model, not through _deviceModel directly.
        _jtRepository = repositories.JTRepository;
    }

    /// <summary>
    /// 发送开始日志Socket命令
    /// </summary>
    /// <param name="serverIp">服务器IP</param>
    /// <param name="serverPort">服务器端口</param>
    /// <param name="onResult">回调</param>
    /// <remarks>
    /// 注意：必须先调用 SetDeviceModel 设置设备模型
    /// </remarks>
    public void SendStartLogSocketCommand(string serverIp, int serverPort, Action<ResultData<bool>>? onResult = null)
    {
        // Without a prior SetDeviceModel the callback still fires, with code -1, so a caller
        // waiting on onResult always gets an answer.
        if (_jtRepository == null)
        {
            NLogHelper.LogWarn("RealTimeLogService: _jtRepository is null");
            onResult?.Invoke(ResultData<bool>.Error(-1, "Repository未设置"));
            return;
        }

        // serverIp and serverPort are the address the device is told to send its logs to;
        // reporting the outcome is left to the repository.
        _jtRepository.SendStartLogSocketCommand(serverIp, serverPort, onResult);
    }

    /// <summary>
    /// 发送停止日志Socket命令
    /// </summary>
    /// <param name="onResult">回调</param>
    /// <remarks>
    /// 注意：必须先调用 SetDeviceModel 设置设备模型
    /// </remarks>
    public void SendStopLogSocketCommand(Action<ResultData<bool>>? onResult = null)
    {
        if (_jtRepository == null)
        {
            NLogHelper.LogWarn("RealTimeLogService: _jtRepository is null");
            onResult?.Invoke(ResultData<bool>.Error(-1, "Repository未设置"));
            return;
        }

        _jtRepository.SendStopLogSocketCommand(onResult);
    }

    /// <summary>
    /// 发送清除日志命令
    /// </summary>
    public void SendClearLogCommand(Action<ResultData<bool>>? onResult = null)
    {
        // Clear-log checks the model rather than the repository because it posts over the gateway
        // protocol directly with that model.
        if (_deviceModel == null)
        {
            NLogHelper.LogWarn("RealTimeLogService: _deviceModel is null");
            onResult?.Invoke(ResultData<bool>.Error(-1, "设备模型未设置"));
            return;
        }

        // The catch only sees exceptions thrown while the request is being issued; outcomes that
        // arrive later come through the result callback.
        try
        {
            // 发送清除日志命令
            GatewayProtocol.Instance.PostAsync<object>(
                (result) =>
                {
                    // Success is reported as true; the content of the object response is not read.
                    if (result.IsSuccess)
                    {
                        onResult?.Invoke(ResultData<bool>.Success(true));
                    }
                    else
                    {
                        NLogHelper.LogWarn($"清除日志命令发送失败: {result.Message}");
                        onResult?.Invoke(ResultData<bool>.Error(result.Code, result.Message));
                    }
                },
                _deviceModel,
                "/terminal/core/v1/sys/log/clear",
                null,
                null
            );
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("发送清除日志命令失败: " + ex.Message, ex);
            onResult?.Invoke(ResultData<bool>.Error(-1, ex.Message));
        }
    }

    /// <summary>
    /// 创建设备独立的TCP服务器实例
    /// 会自动停止并替换旧的TCP服务器实例
    /// </summary>
    /// <param name="deviceSn">设备序列号</param>
    /// <param name="localIp">监听的本机IP地址</param>
    /// <param name="port">监听端口</param>
    /// <param name="onServerStart">服务器启动成功回调</param>
    /// <param name="onServerError">服务器启动失败回调</param>
    /// <param name="onClientConnected">客户端连接成功回调</param>
    /// <param name="onClientDisconnected">客户端断开连接回调</param>
    /// <returns>TCP服务器实例，如果创建失败或端口被占用则返回null</returns>
    public TcpServer? CreateTcpServerForDevice(string deviceSn, string localIp, int port, Action? onServerStart = null, Action? onServerError = null, Action? onClientConnected = null, Action? onClientDisconnected = null)
    {
        // An empty serial fails before any existing listener is touched.
        if (string.IsNullOrEmpty(deviceSn))
        {
            NLogHelper.LogWarn("CreateTcpServerForDevice: deviceSn为空");
            onServerError?.Invoke();
            return null;
        }

        // 检查是否已有TCP服务器实例，如果有则停止并替换
        if (_deviceTcpServers.TryRemove(deviceSn, out var oldServer))
        {
            // The old listener is taken out of the map before it is stopped, so even if Stop or
            // Dispose throws, the serial no longer points at it and the new listener can be added
            // below.
            try
            {
                oldServer.Stop();
                oldServer.Dispose();
                NLogHelper.LogInfo($"[TCP服务器] 停止设备 {deviceSn} 的旧TCP服务器");
            }
            catch (Exception stopEx)
            {
                NLogHelper.LogWarn($"[TCP服务器] 停止设备 {deviceSn} 的旧TCP服务器失败: {stopEx.Message}");
            }
        }

        // 绑定前检查端口占用
        if (NetworkHelper.IsTcpPortInUse(port))
        {
            // This machine-wide check runs after this device's old listener has been stopped, so a
            // device reopening on its own previous port is tested against the state left after
            // that stop.
            NLogHelper.LogWarn($"端口 {port} 被其他软件占用（绑定到所有接口），无法创建TCP服务器");
            onServerError?.Invoke();
            return null;
        }

        // 检查端口是否被其他设备占用
        foreach (var kvp in _deviceTcpServers)
        {
            // Catches ports held by other devices' listeners in this process; this device's own
            // entry was already removed above, so it never blocks itself.
            if (kvp.Value != null && kvp.Value.Port == port)
            {
                NLogHelper.LogWarn($"端口 {port} 已被设备 {kvp.Key} 占用，无法为设备 {deviceSn} 创建TCP服务器");
                onServerError?.Invoke();
                return null;
            }
        }

        try
        {
            // Every listener shares OnTcpMessageReceived, so a message is not tied to the listener
            // that received it; attribution happens later from the sender's address.
            var server = new TcpServer(localIp, port, OnTcpMessageReceived, onServerStart, onServerError, onClientConnected, onClientDisconnected);
            // Start runs before the map entry is added, so a Start that throws leaves no entry for
            // this serial.
            server.Start();
            _deviceTcpServers.TryAdd(deviceSn, server);
            NLogHelper.LogInfo($"[TCP服务器] 为设备 {deviceSn} 创建TCP服务器，监听 {localIp}:{port}");
            return server;
        }
        catch (SocketException sockEx)
        {
            // Address-in-use is recognised by either the socket error enum or the raw code 10048;
            // it is logged as a warning, while other socket errors are logged as errors, and both
            // return null.
            if (sockEx.SocketErrorCode == SocketError.AddressAlreadyInUse || sockEx.ErrorCode == 10048)
            {
                NLogHelper.LogWarn($"端口 {port} 在IP {localIp} 上已被占用，无法创建TCP服务器: {sockEx.Message}");
                onServerError?.Invoke();
                return null;
            }
            NLogHelper.LogError("创建TCP服务器失败（Socket异常）: " + sockEx.Message, sockEx);
            onServerError?.Invoke();
            return null;
        }
        catch (Exception ex)
        {
            // Every failure path ends in onServerError and null, so the return value is how a
            // caller knows whether a listener exists.
            NLogHelper.LogError("创建TCP服务器失败: " + ex.Message, ex);
            onServerError?.Invoke();
            return null;
        }
    }

    /// <summary>
    /// 注册设备（建立SN和IP的映射关系）
    /// </summary>
    public void RegisterDevice(string sn, string ip)
    {
        // Both values are required; an empty one leaves any existing mapping for the serial
        // unchanged.
        if (string.IsNullOrEmpty(sn) || string.IsNullOrEmpty(ip))
        {
            NLogHelper.LogWarn($"RegisterDevice: SN或IP为空，SN={sn}, IP={ip}");
            return;
        }

        NLogHelper.LogInfo($"[注册设备] 注册设备: SN={sn}, IP={ip}");
        // Re-registering a serial overwrites its address: registering A with address X and then
        // with Y keeps only Y. Nothing stops two serials sharing one address; lookups then take
        // whichever is enumerated first.
        _deviceIpMap.AddOrUpdate(sn, ip, (key, oldValue) => ip);
    }

    /// <summary>
    /// 注销设备（移除SN和IP的映射关系，并停止该设备的TCP服务器）
    /// </summary>
    public void UnregisterDevice(string sn)
    {
        if (string.IsNullOrEmpty(sn))
        {
            NLogHelper.LogWarn("[注销设备] SN为空");
            return;
        }

        NLogHelper.LogInfo($"[注销设备] 注销设备: SN={sn}");

        // Once the mapping is gone, messages still arriving from this device's address fail the
        // lookups in OnTcpMessageReceived and are dropped.
        _deviceIpMap.TryRemove(sn, out _);

        // The listener is removed independently of the mapping, so a serial that had only one of
        // the two is still cleaned up.
        if (_deviceTcpServers.TryRemove(sn, out var server))
        {
            try
            {
                server.Stop();
                server.Dispose();
                NLogHelper.LogInfo($"[TCP服务器] 停止并移除设备 {sn} 的TCP服务器");
            }
            catch (Exception stopEx)
            {
                NLogHelper.LogWarn($"[TCP服务器] 停止设备 {sn} 的TCP服务器失败: {stopEx.Message}");
            }
        }
    }

    /// <summary>
    /// 设置日志接收回调
    /// </summary>
    public void SetLogReceivedCallback(Action<string, RealTimeLogEntry> onLogReceived)
    {
        // Only one callback is held; a later call replaces the earlier one, and until one is set,
        // entries are built and then discarded.
        _onLogReceivedCallback = onLogReceived;
    }

    /// <summary>
    /// TCP消息接收回调（内部方法）
    /// 处理来自TcpServer的日志消息
    ///
    /// 处理流程：
    /// 1. 解析JSON数据，提取关键信息（time、type、ip、direct、obj等）
    /// 2. 根据IP查找设备SN（通过_deviceIpMap映射表）
    /// 3. 如果找到SN，按SN模式处理；如果找不到SN，按IP模式处理
    /// 4. 回调处理，参数为SN或IP
    /// </summary>
    /// <param name="clientIp">客户端IP地址</param>
    /// <param name="jsonString">JSON格式的日志字符串</param>
    private void OnTcpMessageReceived(string clientIp, string jsonString)
    {
        try
        {
            // ====== 第一步：解析JSON =====
            JObject? jsonObject = null;

            try
            {
                // The whole string must be one JSON object; an array or partial text throws here
                // and the message is dropped with a warning.
                jsonObject = JObject.Parse(jsonString);
            }
            catch (Exception ex)
            {
                // JSON解析失败，记录警告日志
                NLogHelper.LogWarn($"JSON解析失败 from {clientIp}: {ex.Message}");
                return;
            }

            if (jsonObject == null)
            {
                NLogHelper.LogWarn($"JSON对象为null from {clientIp}");
                return;
            }

            // ====== 第二步：解析关键字段 =====

            // 步骤2.1：解析时间戳
            // time字段：Unix时间戳（毫秒）
            // 转换为DateTime对象
            if (!jsonObject.ContainsKey("time"))
            {
                // Messages without a "time" field are dropped without logging.
                return;
            }

            var timeToken = jsonObject["time"];
            // A JSON null or 0 gives 0 and the message is dropped; a value that cannot be read as
            // a number throws and is caught by the outer catch.
            var time = timeToken?.Value<long>() ?? 0;
            if (time == 0)
            {
                return;
            }

            // The value is milliseconds since the Unix epoch, shown in local time; for example
            // 1000 is one second after the epoch in UTC, converted to the local zone.
            var dateTime = DateTimeOffset.FromUnixTimeMilliseconds(time).LocalDateTime;
            // Message begins with this millisecond-precision time, so FullText, which prefixes
            // Timestamp again to the second, shows the time twice.
            var dateStr = dateTime.ToString("yyyy-MM-dd HH:mm:ss:fff") + " ";

            // 步骤2.2：解析类型
            // type字段：日志类型（0=TCP，1=UDP，其他按字符串日志处理）
            var typeToken = jsonObject["type"];
            // A missing "type" gives -1 and is dropped; any non-negative number is accepted, even
            // one beyond the enum.
            var type = typeToken?.Value<int>() ?? -1;
            if (type < 0)
            {
                return;
            }

            // The cast does not check the value: type 9 becomes LogType 9, takes the default
            // branch below and is labelled "INFO" by FullText.
            var logType = (LogType)type;

            // 步骤2.3：解析日志文本
            // 根据type字段不同，解析不同格式
            switch (logType)
            {
                case LogType.TCP:
                {
                    var logIp = jsonObject["ip"]?.ToString() ?? string.Empty;
                    var direct = jsonObject["direct"]?.Value<int>() ?? 0;
                    // Direction 0, or a missing "direct" field, is shown as sent; any other value
                    // is shown as received.
                    var directText = direct == 0 ? "发送指令" : "接收指令";
                    dateStr += $"ip:{logIp} {directText} ";
                    dateStr += ReadTcpLog(jsonObject);
                    break;
                }
                case LogType.UDP:
                {
                    var logIp = jsonObject["ip"]?.ToString() ?? string.Empty;
                    var direct = jsonObject["direct"]?.Value<int>() ?? 0;
                    var directText = direct == 0 ? "发送指令" : "接收指令";
                    dateStr += $"ip:{logIp} {directText} ";
                    dateStr += ReadUdpLog(jsonObject);
                    break;
                }
                default:
                    // Every type other than 0 and 1, named or not, takes this path.
                    dateStr += ReadStringLog(jsonObject);
                    break;
            }

            var logEntry = new RealTimeLogEntry
            {
                Timestamp = dateTime,
                Type = logType,
                Message = dateStr
            };

            // ====== 第三步：根据IP查找设备SN =====
            // 先根据clientIp查找，找不到时使用JSON中的ip字段查找
            var deviceSn = FindDeviceSnByIp(clientIp);
            // When the connection's own address is not registered, the address the message reports
            // in its "ip" field is tried instead.
            if (deviceSn == null && jsonObject["ip"] != null)
            {
                var jsonIp = jsonObject["ip"]!.ToString();
                deviceSn = FindDeviceSnByIp(jsonIp);
            }

            // ====== 第四步：检查设备是否仍已注册 =====
            if (deviceSn != null && !_deviceIpMap.ContainsKey(deviceSn))
            {
                // deviceSn came from the map, so this only fires if the device was unregistered
                // between the lookup and this point; such late messages are dropped.
                return;
            }

            if (deviceSn != null)
            {
                // SN模式：找到了设备SN，按设备区分日志
                _onLogReceivedCallback?.Invoke(deviceSn, logEntry);
            }
            else
            {
                // 未登记的IP拒收日志，避免数据混淆
                if (!_deviceIpMap.Values.Any(ip => ip == clientIp))
                {
                    // The client address is only passed on when it appears among registered
                    // addresses; senders that match nothing are dropped.
                    return;
                }

                // IP模式：未找到设备SN，使用IP作为临时标识
                NLogHelper.LogWarn($"无法找到设备SN，使用客户端IP作为临时标识。客户端IP: {clientIp}");

                // Here the callback receives an address instead of a serial, so a handler has to
                // accept either form as its first argument.
                _onLogReceivedCallback?.Invoke(clientIp, logEntry);
            }
        }
        catch (Exception ex)
        {
            // 解析异常：记录错误日志
            NLogHelper.LogError($"解析日志JSON失败 from {clientIp}: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 根据IP地址查找设备SN（内部方法）
    /// </summary>
    private string? FindDeviceSnByIp(string ip)
    {
        // A linear scan over the map; with several serials on one address the first enumerated
        // wins, and ConcurrentDictionary does not define that order.
        foreach (var kvp in _deviceIpMap)
        {
            if (kvp.Value == ip)
            {
                return kvp.Key;
            }
        }
        return null;
    }

    /// <summary>
    /// 解析TCP日志
    /// </summary>
    private string ReadTcpLog(JObject jsonObject)
    {
        if (jsonObject["obj"] != null)
        {
            var objArray = jsonObject["obj"] as JArray;
            if (objArray != null && objArray.Count > 0)
            {
                var byteArray = new List<byte>();
                int count = objArray.Count;
                for (int i = 0; i < count; i++)
                {
                    // Each element is cast to byte, keeping only the low 8 bits: 256 becomes 00
                    // and 300 becomes 2C. A non-integer element throws and the message is dropped
                    // by the outer catch.
                    byteArray.Add((byte)objArray[i].Value<int>());
                }

                string address = string.Empty;

                var hexString = ArrayToStr(byteArray.ToArray());
                // address is empty, so the text is two spaces and then the hex; for example obj
                // [1,160] gives "  01 A0 ".
                return $"{address}  {hexString}";
            }
        }
        // A missing, empty or non-array "obj" yields an empty payload, but the entry is still
        // created and delivered.
        return string.Empty;
    }

    /// <summary>
    /// 解析UDP日志
    /// </summary>
    private string ReadUdpLog(JObject jsonObject)
    {
        // Same byte-array handling and output shape as ReadTcpLog, including the low-8-bit
        // truncation and the empty result for a missing or non-array "obj".
        if (jsonObject["obj"] != null)
        {
            var objArray = jsonObject["obj"] as JArray;
            if (objArray != null && objArray.Count > 0)
            {
                var byteArray = new List<byte>();
                int count = objArray.Count;
                for (int i = 0; i < count; i++)
                {
                    byteArray.Add((byte)objArray[i].Value<int>());
                }

                string address = string.Empty;

                var hexString = ArrayToStr(byteArray.ToArray());
                return $"{address}  {hexString}";
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// 解析字符串日志
    /// </summary>
    private string ReadStringLog(JObject jsonObject)
    {
        if (jsonObject["obj"] != null)
        {
            var obj = jsonObject["obj"]!;
            // A string token is returned as raw text without quotes; any other token is written as
            // compact JSON, for example {"a":1}.
            if (obj.Type == JTokenType.String)
            {
                return obj.ToObject<string>() ?? string.Empty;
            }
            return obj.ToString(Newtonsoft.Json.Formatting.None);
        }
        return string.Empty;
    }

    /// <summary>
    /// 字节数组转十六进制字符串
    /// </summary>
    private string ArrayToStr(byte[] array)
    {
        var sb = new System.Text.StringBuilder();
        int count = array.Length;
        for (int i = 0; i < count; i++)
        {
            // Each byte becomes two uppercase hex digits and a trailing space, so {0x0A, 0xFF}
            // gives "0A FF ".
            var str = (array[i] & 0xFF).ToString("X2") + " ";
            sb.Append(str);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 检测端口是否被当前软件占用
    /// </summary>
    /// <param name="port">要检测的端口</param>
    /// <returns>true: 端口被当前软件占用; false: 端口未被当前软件占用</returns>
    /// <remarks>
    /// 此方法检查设备TCP服务器端口列表，判断端口是否被任意设备的TCP服务器占用
    /// </remarks>
    public bool IsPortUsedByThisSoftware(int port)
    {
        // 检查所有TCP服务器实例的端口
        foreach (var server in _deviceTcpServers.Values)
        {
            // Only looks at listeners in this process's map; a port held by another program
            // returns false here, which CreateTcpServerForDevice checks separately through
            // NetworkHelper.
            if (server != null && server.Port == port)
            {
                return true;
            }
        }

        return false;
    }
}
