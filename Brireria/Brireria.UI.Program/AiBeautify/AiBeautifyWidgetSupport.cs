namespace Brireria.UI.Program.AiBeautify;

/// <summary>
/// UI 侧 Widget 支持判定。</summary>
internal static class AiBeautifyWidgetSupport
{
    /// <summary>支持的最大图片数量。</summary>
    public const int MaxSupportedImageCount = 14;

    /// <summary>
    /// 当前是否由美化编辑器作为可编辑 Widget 支持（PICTURE / ARCH / 文本）。
    /// </summary>
    /// <param name="widgetType">Widget type（与 DTO WidgetType 字符串一致）。</param>
    /// <returns>支持返回 true。</returns>
    public static bool IsSupported(string? widgetType)
    {
        // Null, empty and whitespace-only types are unsupported.
        if (string.IsNullOrWhiteSpace(widgetType))
        {
            return false;
        }

        // Case-insensitive match against exactly four type names; every other type is unsupported.
        return string.Equals(widgetType, "PICTURE", StringComparison.OrdinalIgnoreCase)
            || string.Equals(widgetType, "ARCH_TEXT", StringComparison.OrdinalIgnoreCase)
            || string.Equals(widgetType, "SingleLineText", StringComparison.OrdinalIgnoreCase)
            || string.Equals(widgetType, "RICH_TEXT", StringComparison.OrdinalIgnoreCase);
    }
}
