namespace Brireria.Core.Device.Control.NetWork.model;

/// <summary>
/// AP 可用频道列表
/// </summary>
public class ChannelList
{
    /// <summary>
    /// 自动频道
    /// </summary>
    public int AutoChannel { get; set; }

    public List<ChannelInfo> Result { get; set; }
}

/// <summary>
/// 一个 AP 频道
/// </summary>
public class ChannelInfo
{
    public int ApChannel { get; set; }
}
