namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 媒体显示比例（WidgetData.DisplayRatio 的名字）
/// </summary>
public enum DisplayRatioEnum
{
    /// <summary>
    /// 原比例
    /// </summary>
    ORIGINAL_SIZE,

    /// <summary>
    /// 占满
    /// </summary>
    FULL,
}
