namespace Brireria.Core.Device.Control.JTTraffic;

/// <summary>
/// 设备上的局部更新文件
/// </summary>
public class PartialUpdateInfo
{
    /// <summary>
    /// 设备是否读取成功
    /// </summary>
    public bool IsSuccess { get; set; }

    public string[] FileNames { get; set; }
}
