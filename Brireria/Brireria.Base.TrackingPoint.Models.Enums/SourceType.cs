namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 埋点上报的数据来源，按数值上报
/// </summary>
public enum SourceType
{
    FileImport = 0,
}
