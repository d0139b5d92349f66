namespace Brireria.Bll.Device.TimeSync;

/// <summary>
/// 时间同步状态的显示位置
/// </summary>
public enum TimeSyncDisplayContext
{
    /// <summary>
    /// 状态栏
    /// </summary>
    Status,

    /// <summary>
    /// 说明文字
    /// </summary>
    Description,
}
