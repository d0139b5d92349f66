using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 页面、区块或组件的边框与背景
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Border
{
    public string Name { get; set; }

    public string BorderThickness { get; set; }

    public string CornerRadius { get; set; }

    public string BackgroundColor { get; set; }

    public ScrollEffect Effects { get; set; } = new ScrollEffect();

    /// <summary>
    /// 边框样式：大于 5 为图片边框，发布时改为 102 并以 md5 文件名下发
    /// </summary>
    public int Style { get; set; }

    /// <summary>
    /// 改写前的边框样式
    /// </summary>
    public int StyleForExpress { get; set; }

    /// <summary>
    /// 边框图片：本地路径，发布时改为下发文件名
    /// </summary>
    public string BorderSource { get; set; }

    public string OriginalBorderSource { get; set; }

    /// <summary>
    /// 边框宽度（像素）
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 边框前景（渐变）色
    /// </summary>
    public string ForegroundColor { get; set; }

    public AspectRatio AspectRatio { get; set; } = new AspectRatio();

    /// <summary>
    /// 背景音乐
    /// </summary>
    public AudioListData AudioListData { get; set; } = new AudioListData();
}

/// <summary>
/// 比例锁定
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AspectRatio
{
    public bool IsLocked { get; set; }

    /// <summary>
    /// 锁定的比例，如 16:9
    /// </summary>
    public string Type { get; set; }
}

/// <summary>
/// 滚动效果
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ScrollEffect
{
    public MoveType MoveType { get; set; }

    public int Speed { get; set; }

    public bool IsHeadTail { get; set; }

    public string HeadTailSpacing { get; set; }

    /// <summary>
    /// 速度按像素计（否则按档位）
    /// </summary>
    public bool SpeedByPixelEnable { get; set; }
}
