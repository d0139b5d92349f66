namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 埋点上报的触发方式，按数值上报
/// </summary>
public enum TriggerType
{
    Manual = 0,
}
