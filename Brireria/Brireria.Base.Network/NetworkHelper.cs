using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace Brireria.Base.Network;

/// <summary>
/// 本机网络的查询
/// </summary>
public static class NetworkHelper
{
    /// <summary>
    /// 是否已有程序在所有接口（0.0.0.0 或 ::）上监听这个 TCP 端口
    /// </summary>
    public static bool IsTcpPortInUse(int port)
    {
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(x => x.Port == port && (x.Address.Equals(IPAddress.Any) || x.Address.Equals(IPAddress.IPv6Any)));
    }
}
