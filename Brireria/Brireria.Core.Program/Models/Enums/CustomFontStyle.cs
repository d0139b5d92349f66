/*
 * Font styles that StringEnumConverter writes to JSON by name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 字形
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum CustomFontStyle
{
    NORMAL,
    BOLD,
    ITALIC,
    BOLD_ITALIC,
}
