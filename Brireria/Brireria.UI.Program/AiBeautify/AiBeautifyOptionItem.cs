/*
 * Id and Name default to empty strings rather than null; IconUrl and ImageUrlType may stay null.
 */
namespace Brireria.UI.Program.AiBeautify;

/// <summary>重新美化小窗里的一个风格或构图选项</summary>
public sealed class AiBeautifyOptionItem
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string? IconUrl { get; set; }

    /// <summary>图标地址的类型（Https：网络图片）</summary>
    public string? ImageUrlType { get; set; }
}
