namespace Brireria.Core.Device.WebSocketChannel.Model.Program;

/// <summary>
/// 设备的播放状态变化：哪台设备（Sn）的哪个节目（Id、Identifier、Name），节目来源 Type（4 为 U 盘即插即播），
/// 播放状态 PlayType（0、1、3 播放中，2 停止，4 暂停）
/// </summary>
public class WSPlayEvent
{
    public string Sn { get; set; }

    public string Id { get; set; }

    public string Identifier { get; set; }

    public string Name { get; set; }

    public int Type { get; set; }

    public int PlayType { get; set; }
}
