namespace brireria.Core.Device.Control.Play;

/// <summary>
/// 同步播放开关
/// </summary>
public class SyncPlay
{
    public bool enable { get; set; }
}

/// <summary>
/// 播放器版本
/// </summary>
public class PlayVersion
{
    public string Value { get; set; }
}
