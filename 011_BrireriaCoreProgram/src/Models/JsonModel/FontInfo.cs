using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 字体
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class FontInfo
{
    /// <summary>
    /// 字体族，首个为所用字体
    /// </summary>
    public List<string> Family { get; set; } = new List<string>();
}

/// <summary>
/// 文字样式
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class TextStyleInfo
{
    public FontInfo Font { get; set; } = new FontInfo();
}
