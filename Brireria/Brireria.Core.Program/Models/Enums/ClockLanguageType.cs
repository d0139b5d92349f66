using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 数字时钟的语言（星期、上下午的文字）：ZH 简体、TW 繁体、EN 英文
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ClockLanguageType
{
    ZH,
    TW,
    EN,
}
