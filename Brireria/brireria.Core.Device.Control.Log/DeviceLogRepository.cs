/*
 * Fetches a device's paged operation and alarm logs. Both requests go through the base Post helper
 * with a null body, passing page and pageSize as a string query map. Each log line can convert its
 * Unix millisecond timestamp to local time.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Log;

/// <summary>
/// 设备的操作日志与告警日志（分页，新的在前）
/// </summary>
public class DeviceLogRepository : DeviceRepositoryBase
{
    public DeviceLogRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void GetOperationLog(int page, int pageSize, Action<ResultData<DeviceLogPage>> onResult) => Post("log/operation/get", null, onResult, Query(page, pageSize));

    public void GetAlarmLog(int page, int pageSize, Action<ResultData<DeviceLogPage>> onResult) => Post("log/alarm/get", null, onResult, Query(page, pageSize));

    /// <summary>
    /// Integers become plain strings; for example page 2 and size 50 give page "2" and pageSize
    /// "50".
    /// </summary>
    private static Dictionary<string, string> Query(int page, int pageSize) => new() { ["page"] = page.ToString(), ["pageSize"] = pageSize.ToString() };
}

/// <summary>
/// 一页日志
/// </summary>
public class DeviceLogPage
{
    public int Total { get; set; }

    public List<DeviceLogLine> Logs { get; set; } = new List<DeviceLogLine>();
}

/// <summary>
/// 一条日志：时间（Unix 毫秒）、级别（告警）与内容
/// </summary>
public class DeviceLogLine
{
    public long Time { get; set; }

    public int Level { get; set; }

    public string Content { get; set; }

    /// <summary>
    /// DateTimeOffset converts to the machine's time zone. A Time outside the range DateTimeOffset
    /// supports throws ArgumentOutOfRangeException.
    /// </summary>
    public DateTime LocalTime => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
}
