namespace Brireria.Core.Device.WebSocketChannel.Model.Network;

/// <summary>
/// device_net 推送：当前网络连接方式
/// </summary>
public class WSNetworkState
{
    /// <summary>
    /// 0 有线无外网，1 有线，3 移动数据
    /// </summary>
    public int NetworkType { get; set; }
}
