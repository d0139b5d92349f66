using System.Net;
using System.Net.Sockets;

namespace Brireria.Base.Utils.Helper;

public static class ValidHelper
{
    /// <summary>
    /// 是否为点分四段的 IPv4 地址（如 192.168.1.10）
    /// </summary>
    public static bool IsValidIPParam(string ip)
    {
        return !string.IsNullOrWhiteSpace(ip)
               && ip.Split('.').Length == 4
               && IPAddress.TryParse(ip, out var address)
               && address.AddressFamily == AddressFamily.InterNetwork;
    }
}
