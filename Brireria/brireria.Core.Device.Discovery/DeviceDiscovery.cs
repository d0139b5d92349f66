/*
 * Probes a single address for a device answer by sending to the discovery path through
 * GatewayProtocol. It uses a temporary DeviceModel that holds only the IP and the default HTTPS
 * entrance port. ExpandRange turns a start and end address into the list of addresses to probe.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device.Discovery;

/// <summary>
/// 设备发现：逐个地址（单播）向设备的 HTTPS 端口请求发现应答，从不广播
/// </summary>
public static class DeviceDiscovery
{
    public const string DiscoveryPath = "/terminal/core/v1/sys/discovery";

    /// <summary>
    /// 向一个地址请求发现应答；该地址没有设备时结果为失败
    /// </summary>
    public static Task<ResultData<SearchResultDeviceModel>> AskAsync(string ip)
    {
        var target = new DeviceModel
        {
            IpAddress = ip,
            TerminalEntrancePortHttps = DeviceModel.TERMINALENTRANCEPORTHTTPS
        };
        return GatewayProtocol.Instance.SendAsync<SearchResultDeviceModel>(target, DiscoveryPath);
    }

    /// <summary>
    /// 起止地址之间（同一 /24，按最后一段）的每个地址
    /// </summary>
    public static List<string> ExpandRange(string startIp, string endIp)
    {
        string prefix = startIp.Substring(0, startIp.LastIndexOf('.') + 1);
        int start = int.Parse(startIp.Substring(prefix.Length));
        int end = int.Parse(endIp.Substring(endIp.LastIndexOf('.') + 1));
        // Only the start address supplies the prefix, so the end address's first three parts are
        // ignored. For example, last parts 10 and 12 give prefix+10, prefix+11 and prefix+12. An
        // end before the start gives an empty list, and a non-numeric last part makes int.Parse
        // throw.
        return Enumerable.Range(start, Math.Max(end - start + 1, 0)).Select(x => prefix + x).ToList();
    }
}
