namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 埋点上报的终端类型，按数值上报（本地编辑为 0）
/// </summary>
public enum TerminalType
{
    /// <summary>
    /// Reported as a number: Cms is 2 and ESP32C3 is 5. Inserting a member shifts every later
    /// value.
    /// </summary>
    LocalEdit = 0,
    novalite,
    Cms,
    Mcu,
    ESP32,
    ESP32C3,
}
