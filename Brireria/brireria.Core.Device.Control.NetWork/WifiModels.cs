namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// WiFi 列表
/// </summary>
public class WifiDescriptionList
{
    public List<WifiDescription> WifiList { get; set; } = new List<WifiDescription>();
}

/// <summary>
/// 一个 WiFi 热点
/// </summary>
public class WifiDescription
{
    public string SSID { get; set; }

    /// <summary>
    /// 热点的 MAC（BSSID）
    /// </summary>
    public string Mac { get; set; }

    /// <summary>
    /// 加密方式
    /// </summary>
    public string Security { get; set; }

    /// <summary>
    /// 信号强度
    /// </summary>
    public int Level { get; set; }

    public AccessPointState State { get; set; }
}

/// <summary>
/// WiFi 热点状态。同一状态在各处的不同写法取同一个值。
/// </summary>
public enum AccessPointState
{
    /// <summary>
    /// 未保存
    /// </summary>
    Disconnected = 0,

    /// <summary>
    /// 已连接
    /// </summary>
    Connected = 1,
    Associated = Connected,
    aps_Connected = Connected,
    已连接 = Connected,

    /// <summary>
    /// 已保存（无需密码即可连接）
    /// </summary>
    Saved = 2,
    Associating = Saved,

    /// <summary>
    /// 连接中
    /// </summary>
    Saving = 3,
    aps_Connecting = Saving,
    连接中 = Saving,
}

/// <summary>
/// WiFi 的 IP 配置
/// </summary>
public class WifiIPConfigInfo
{
}

/// <summary>
/// WiFi 开关状态
/// </summary>
public class WifiState
{
    /// <summary>
    /// 1 为打开
    /// </summary>
    public int OpenState { get; set; }
}

/// <summary>
/// WiFi 与 AP 的工作模式
/// </summary>
public class WiFiAPStationState
{
    /// <summary>
    /// 0 为 AP，1 为 WiFi
    /// </summary>
    public int state { get; set; }
}

/// <summary>
/// 模块是否安装
/// </summary>
public class HardwareExisted
{
    public bool IsExisted { get; set; }
}
