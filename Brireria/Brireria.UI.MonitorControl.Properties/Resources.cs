/*
 * Looks up each text with GetResource, using its property name as the key, on every read.
 */
using Brireria.Base.Utils.Helper;

namespace Brireria.UI.MonitorControl.Properties;

/// <summary>
/// 设备控制模块的文字，取自字符串字典
/// </summary>
public static class Resources
{
    public static string ControlCompletedNotification => "ControlCompletedNotification".GetResource();
}
