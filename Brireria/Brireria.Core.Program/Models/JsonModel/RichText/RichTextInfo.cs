using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Table;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel.RichText;

/// <summary>
/// 富文本（含弧形文字）的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RichTextInfo
{
    public RichTextContent Content { get; set; } = new RichTextContent();

    /// <summary>
    /// 下发的显示方式
    /// </summary>
    public SwitchingType Type { get; set; }

    /// <summary>
    /// 文字转成的图片（点对点发布）
    /// </summary>
    public ObservableCollection<PictureItem> PictureListSource { get; set; }

    /// <summary>
    /// 锐利化：开启时设备自己绘制文字
    /// </summary>
    public bool TextAntialiasing { get; set; }

    /// <summary>
    /// 单行文本随区域高度自动定字号
    /// </summary>
    public bool IsAutoFontSize { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RichTextContent
{
    public DisplayStyle DisplayStyle { get; set; } = new DisplayStyle();

    /// <summary>
    /// 各段文字的属性
    /// </summary>
    public List<TextAttribute> TextAttributes { get; set; } = new List<TextAttribute>();

    /// <summary>
    /// 文字内容，逐行，每行若干段（Seg.AttributeKey 指向所用的文字属性）
    /// </summary>
    public List<Line> Lines { get; set; } = new List<Line>();

    /// <summary>
    /// 背景音乐，Duration 编辑时为秒
    /// </summary>
    public BackgroundMusic BackgroundMusic { get; set; }

    /// <summary>
    /// 文本朗读（开启时预览时长固定）
    /// </summary>
    public AudioAttribute AudioAttribute { get; set; }
}

/// <summary>
/// 一行文字
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Line
{
    public List<Seg> Segs { get; set; } = new List<Seg>();
}

/// <summary>
/// 一段文字与其属性（TextAttribute.Key）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Seg
{
    public string Content { get; set; }

    public int AttributeKey { get; set; }
}

/// <summary>
/// 文本的背景音乐
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class BackgroundMusic
{
    public long Duration { get; set; }
}

/// <summary>
/// 文本类媒体的显示方式
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DisplayStyle
{
    /// <summary>
    /// 显示方式，JSON 里为名字，如 PAGE_SWITCH
    /// </summary>
    public SwitchingType Type { get; set; }

    public PageSwitchAttributes PageSwitchAttributes { get; set; }

    /// <summary>
    /// 滚动参数（表格滚动显示）
    /// </summary>
    public ScrollAttributes ScrollAttributes { get; set; } = new ScrollAttributes();
}

/// <summary>
/// 翻页参数
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PageSwitchAttributes
{
    /// <summary>
    /// 每页停留时长（毫秒；旧数据为秒）
    /// </summary>
    public int RemainDuration { get; set; }

    /// <summary>
    /// 每页的入场动画
    /// </summary>
    public Animation InAnimation { get; set; } = new Animation();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AudioAttribute
{
    public bool Enable { get; set; }
}
