namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 屏幕分组埋点的操作类型
/// </summary>
public enum ScreenGroupOperationType
{
    /// <summary>
    /// Reported by member name, so renaming changes the reported values.
    /// </summary>
    CreateMainGroup,
    CreateChildGroup,
    DeleteMainGroup,
    DeleteChildGroup,
    InputDeviceSearch,
}
