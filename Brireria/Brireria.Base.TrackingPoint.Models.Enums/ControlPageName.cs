/*
 * Names the page where a device control action was started.
 */
namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 终端控制操作发起的页面
/// </summary>
public enum ControlPageName
{
    Main,
    Multi,
    DeviceList,
}
