/*
 * A cloud style option whose Id and DisplayName start as empty strings, not null.
 */
namespace Brireria.Core.AiCommon.Model;

/// <summary>
/// 云端提供的美化风格或构图选项。
/// </summary>
public sealed class AiCommonStyleOption
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string? IconUrl { get; set; }
}
