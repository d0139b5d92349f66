/*
 * Holds a device's wired network settings: one configuration per port, each with a DHCP flag,
 * static address fields and DNS servers.
 */
namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// 有线网络配置列表
/// </summary>
public class EthernetListData
{
    public EthernetListData()
    {
    }

    public EthernetListData(List<EthernetConfiguration> ethernetList)
    {
        EthernetList = ethernetList;
    }

    /// <summary>
    /// Starts as an empty list so a parameterless instance has a usable list; the other constructor
    /// replaces it with the caller's list.
    /// </summary>
    public List<EthernetConfiguration> EthernetList { get; set; } = new List<EthernetConfiguration>();
}

/// <summary>
/// 一个有线网口的配置
/// </summary>
public class EthernetConfiguration
{
    /// <summary>
    /// 是否自动获取 IP
    /// </summary>
    public bool DHCPEnabled { get; set; }
    public string IpAddress { get; set; }
    public string SubnetMask { get; set; }
    public string DefaultGateway { get; set; }

    /// <summary>
    /// 首选与备用 DNS
    /// </summary>
    public string[] Dns { get; set; }
}
