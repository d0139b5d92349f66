namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// 网络检测配置
/// </summary>
public class NetworkDetection
{
    public List<NetworkConfig> networkConfigs { get; set; } = new List<NetworkConfig>();
}

/// <summary>
/// 一个网络检测地址
/// </summary>
public class NetworkConfig
{
    public string address { get; set; }
    public bool enable { get; set; }
    public int type { get; set; }
}

/// <summary>
/// 网络检测请求
/// </summary>
public class NetworkCheckInfo
{
    /// <summary>
    /// 只检测这一个地址；为空时检测全部已启用的地址
    /// </summary>
    public string address { get; set; }
    public int type { get; set; }
}

/// <summary>
/// 网络检测结果
/// </summary>
public class NetworkCheckInfoResponse
{
    /// <summary>
    /// 检测的地址数
    /// </summary>
    public int Checked { get; set; }

    /// <summary>
    /// 可达的地址数
    /// </summary>
    public int Reachable { get; set; }
}
