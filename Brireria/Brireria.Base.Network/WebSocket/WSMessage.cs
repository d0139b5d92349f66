namespace Brireria.Base.Network.WebSocket;

/// <summary>
/// 设备 WebSocket 推送的报文
/// </summary>
public class WSMessage<T>
{
    public string topic { get; set; }

    public string sn { get; set; }

    public T data { get; set; }
}
