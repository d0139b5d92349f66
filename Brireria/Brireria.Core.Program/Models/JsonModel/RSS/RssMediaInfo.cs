/*
 * RSS metadata pairs a display style with separate text styles for the title, publish time and
 * body, all created on construction.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.JsonModel.RichText;

namespace Brireria.Core.Program.Models.JsonModel.RSS;

/// <summary>
/// RSS 的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RssMediaInfo
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    public RssTextAttributes TextAttributes { get; set; } = new RssTextAttributes();
}

/// <summary>
/// 标题、发布时间、正文的文字样式
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RssTextAttributes
{
    /// <summary>
    /// Each part gets its own TextStyleInfo instance, so changing one does not affect the others.
    /// </summary>
    public TextStyleInfo Title { get; set; } = new TextStyleInfo();

    public TextStyleInfo PubTime { get; set; } = new TextStyleInfo();

    public TextStyleInfo Body { get; set; } = new TextStyleInfo();
}
