/*
 * Maps GPS and Lora time-sync status codes to a display resource key plus error and success flags.
 * Only code 1 counts as success; every other code is an error, so the two flags are always
 * opposite. The display context changes the key chosen for some failure codes only.
 */
namespace Brireria.Bll.Device.TimeSync;

/// <summary>
/// 时间同步状态显示结果
/// </summary>
public readonly record struct TimeSyncStatusDisplayResult(
    string ResourceKey,
    bool IsError,
    bool IsSuccess);

/// <summary>
/// 时间同步状态映射器
/// 将设备返回的状态码映射外部资源键与统一颜色语义
/// </summary>
public static class TimeSyncStatusMapper
{
    /// <summary>
    /// 解析GPS状态
    /// </summary>
    public static TimeSyncStatusDisplayResult ResolveGps(long status, TimeSyncDisplayContext context)
    {
        // For example, status 5 gives "Time_GPSError" in the Description context and
        // "Time_GPSModuleNotSupportSync" otherwise; an unknown 7 gives "Time_GPSError" or
        // "Time_SyncErr".
        var resourceKey = status switch
        {
            1 => "Time_GPS",
            4 => "Time_GPSModuleNotInstalled",
            5 => context == TimeSyncDisplayContext.Description ? "Time_GPSError" : "Time_GPSModuleNotSupportSync",
            _ => context == TimeSyncDisplayContext.Description ? "Time_GPSError" : "Time_SyncErr"
        };

        var isSuccess = status == 1;
        return new TimeSyncStatusDisplayResult(resourceKey, !isSuccess, isSuccess);
    }

    /// <summary>
    /// 解析Lora状态
    /// </summary>
    public static TimeSyncStatusDisplayResult ResolveLora(long status, TimeSyncDisplayContext context)
    {
        // Lora has no case for 5, so it falls to the default branch like any other unknown code.
        var resourceKey = status switch
        {
            1 => "Time_Lora",
            4 => "Time_LoraModuleNotInstalled",
            _ => context == TimeSyncDisplayContext.Description ? "Time_LoraError" : "Time_SyncErr"
        };

        var isSuccess = status == 1;
        return new TimeSyncStatusDisplayResult(resourceKey, !isSuccess, isSuccess);
    }
}
