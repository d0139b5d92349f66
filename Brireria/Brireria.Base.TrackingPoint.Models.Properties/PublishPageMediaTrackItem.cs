namespace Brireria.Base.TrackingPoint.Models.Properties;

/// <summary>
/// 发布埋点里的一页：页面名和该页的时长、重复次数（JSON 文本）
/// </summary>
public class PublishPageMediaTrackItem
{
    public string PageName { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
