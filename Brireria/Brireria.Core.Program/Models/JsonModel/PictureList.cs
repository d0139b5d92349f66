/*
 * Models a multi-page picture group with Newtonsoft camelCase names. PictureList carries the
 * switching, scroll and twinkle settings and a collection of PictureItem pages. Each page has a
 * device file name, a local path, a duration and an entry animation.
 */
using Brireria.Core.Program.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.ObjectModel;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 图片组的 Metadata（文档、文字转成的多页图片）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PictureList
{
    public string Guid { get; set; }

    public SwitchingType Type { get; set; }

    public string ImageType { get; set; }

    public OfficeDataType OfficeType { get; set; }

    public int FixedRows { get; set; }

    /// <summary>
    /// ScrollAttributes and TwinkleAttributes have no initializer and stay null unless set, whereas
    /// PictureListSource starts as an empty collection.
    /// </summary>
    public ScrollAttributes ScrollAttributes { get; set; }

    public TwinkleAttributes TwinkleAttributes { get; set; }

    public ObservableCollection<PictureItem> PictureListSource { get; set; } = new ObservableCollection<PictureItem>();
}

/// <summary>
/// 图片组里的一页
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class PictureItem
{
    public int Id { get; set; }

    /// <summary>
    /// 下发文件名（md5 + 扩展名）
    /// </summary>
    public string DataSource { get; set; }

    /// <summary>
    /// 本地文件路径
    /// </summary>
    public string OriginalDataSource { get; set; }

    /// <summary>
    /// 本页时长（毫秒）
    /// </summary>
    public long Duration { get; set; }

    /// <summary>
    /// Each page gets its own animation object, even when the JSON omits it.
    /// </summary>
    public Animation InAnimation { get; set; } = new Animation();

    public bool IsEnable { get; set; }
}

/// <summary>
/// 滚动参数
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ScrollAttributes
{
    public ScrollEffect Effect { get; set; } = new ScrollEffect();
}

/// <summary>
/// 闪烁参数
/// </summary>
public class TwinkleAttributes
{
}
