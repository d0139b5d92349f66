namespace Brireria.Core.Device.Program.Model;

/// <summary>
/// 设备上节目的类型
/// </summary>
public enum DeviceProgramType
{
    PlayList,
    Schedule,
}
