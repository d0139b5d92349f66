/*
 * Holds the colorful-text metadata, serialized by Newtonsoft with camelCase names.
 * ColorfulTextMediaInfo carries the display type name, the pre-rendered pages and the auto-size
 * flag. Its nested ColorfulTextContentInfo carries the text style and paging settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RichText;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.ColorfulText;

/// <summary>
/// 彩字的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ColorfulTextMediaInfo
{
    /// <summary>
    /// 显示方式（SwitchingType 的名字）
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// This is created with the object, so JSON without this key still yields a content object that
    /// holds a default TextStyleInfo.
    /// </summary>
    public ColorfulTextContentInfo ContentInfo { get; set; } = new ColorfulTextContentInfo();

    /// <summary>
    /// 彩字转成的图片（点对点发布）
    /// </summary>
    public ObservableCollection<PictureItem> PictureListSource { get; set; }

    /// <summary>
    /// This has no initializer, so it stays null unless it is assigned or present in the JSON.
    /// </summary>
    public TwinkleAttributes TwinkleAttributes { get; set; }

    /// <summary>
    /// 单行彩字随区域高度自动定字号
    /// </summary>
    public bool IsAutoFontSize { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ColorfulTextContentInfo
{
    public string Type { get; set; }

    public TextStyleInfo TextProperty { get; set; } = new TextStyleInfo();

    public PageSwitchAttributes PageSwitchAttributes { get; set; }

    public TwinkleAttributes TwinkleAttributes { get; set; }
}
