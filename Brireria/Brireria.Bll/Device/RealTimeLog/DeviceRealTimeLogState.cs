using System.Collections.ObjectModel;
using Brireria.Base.Network;

namespace Brireria.Bll.Device.RealTimeLog;

/// <summary>
/// 设备独立的实时日志状态
/// 每个设备维护自己的调试状态，支持多设备并行调试
/// </summary>
public class DeviceRealTimeLogState
{
    /// <summary>
    /// 设备SN（唯一标识）
    /// </summary>
    public string SN { get; set; } = string.Empty;

    /// <summary>
    /// 本机IP地址
    /// </summary>
    public string LocalIp { get; set; } = string.Empty;

    /// <summary>
    /// 本机端口
    /// </summary>
    public int Port { get; set; } = 8000;

    /// <summary>
    /// TCP日志服务器实例
    /// </summary>
    public TcpServer? ServerInstance { get; set; }

    /// <summary>
    /// 是否正在运行日志服务
    /// </summary>
    public bool IsRunning { get; set; }

    /// <summary>
    /// 日志列表
    /// </summary>
    public ObservableCollection<RealTimeLogEntry> Logs { get; set; } = new();

    /// <summary>
    /// 搜索关键词
    /// </summary>
    public string SearchKeyword { get; set; } = string.Empty;

    /// <summary>
    /// 日志类型筛选
    /// </summary>
    public int LogType { get; set; }
}
