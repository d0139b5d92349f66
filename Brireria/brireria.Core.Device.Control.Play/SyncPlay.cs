namespace brireria.Core.Device.Control.Play;

/// <summary>
/// 同步播放开关（占位，设备通信层进入构建时由它取代）
/// </summary>
public class SyncPlay
{
}
