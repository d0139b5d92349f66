namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 按 IP 搜索设备埋点的操作类型
/// </summary>
public enum SearchOperationType
{
    SerialSearch,
    IPScopeSearch,
}
