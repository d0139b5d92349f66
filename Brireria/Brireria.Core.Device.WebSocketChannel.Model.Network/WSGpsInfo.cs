namespace Brireria.Core.Device.WebSocketChannel.Model.Network;

/// <summary>
/// GPS 定位信息
/// </summary>
public class WSGpsInfo
{
}
