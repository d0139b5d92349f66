/*
 * Models a device's real screen size and the inclusive width and height bounds it accepts.
 */
namespace Brireria.Core.Device.Control.ScreenConfig.Model;

/// <summary>
/// 设备的真实屏幕分辨率，及设备允许的范围
/// </summary>
public class ScreenResolution
{
    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Bounds is not initialized, so it stays null until it is set.
    /// </summary>
    public ScreenBounds Bounds { get; set; }
}

/// <summary>
/// 设备允许的分辨率范围（含两端）
/// </summary>
public class ScreenBounds
{
    public int MinWidth { get; set; }

    public int MaxWidth { get; set; }

    public int MinHeight { get; set; }

    public int MaxHeight { get; set; }
}
