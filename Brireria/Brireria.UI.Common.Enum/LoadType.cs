namespace Brireria.UI.Common.Enum;

/// <summary>
/// 列表加载状态
/// </summary>
public enum LoadType
{
    Loading,
    Success,
    Error,
}
