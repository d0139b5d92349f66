namespace brireria.Core.Device.Control.PlayControl.Model;

/// <summary>
/// 设备的折叠屏配置
/// </summary>
public class FoldScreenConfig
{
    /// <summary>
    /// 折叠方式：0 单屏，1 两折，2 三折
    /// </summary>
    public int FoldSpecialMode { get; set; }

    /// <summary>
    /// 折叠时是否监测 I/O（由 I/O 信号切换折叠状态）
    /// </summary>
    public bool MonitorIo { get; set; }
}
