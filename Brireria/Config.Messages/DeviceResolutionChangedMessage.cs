namespace Config.Messages;

/// <summary>
/// 消息 DeviceScreenResolutionChanged 的内容：设备的新分辨率
/// </summary>
public class DeviceResolutionChangedMessage
{
    public string Sn { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
