namespace Brireria.UI.Common.Models;

/// <summary>
/// 媒体列表按类型筛选
/// </summary>
public enum OfficeFilterType
{
    All,
}
