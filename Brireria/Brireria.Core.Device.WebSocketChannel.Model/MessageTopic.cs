namespace Brireria.Core.Device.WebSocketChannel.Model;

/// <summary>
/// 设备 WebSocket 推送的主题。同一主题的不同写法取同一个值。
/// </summary>
public enum MessageTopic
{
    /// <summary>
    /// 网络连接状态
    /// </summary>
    device_net,

    /// <summary>
    /// GPS 定位
    /// </summary>
    gps_message,
    gps = gps_message,
    NetWorkGPS_Topic = gps_message,

    /// <summary>
    /// 播放状态变化（WSPlayEvent），发给消息中心的 DEVICE_PLAY_STATUS_CHANGED
    /// </summary>
    play_status,
}
