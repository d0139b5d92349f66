using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Brireria.Core.Program.Models.Enums;

/// <summary>
/// 彩字效果
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ColorfulTextEffectType
{
    /// <summary>
    /// 纹理：发布时纹理图片随节目下发
    /// </summary>
    TEXTURE,
}
