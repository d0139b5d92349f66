/*
 * Plain data types passed between the template UI and TemplateService. Query values go out in the
 * list URL, TemplateItem is filled from the server JSON, and the two result types carry success
 * flags and error text instead of exceptions.
 */
namespace Brireria.BLL.Cloud.Template;

/// <summary>
/// 模版列表的查询条件（页码从 1 开始）
/// </summary>
public class TemplateListQuery
{
    /// <summary>
    /// Page and PageSize are written into the query string as they are, with no range check here.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// landscape / portrait / square
    /// </summary>
    public string Orientation { get; set; } = "landscape";

    /// <summary>
    /// Empty strings are still sent, as empty query parameters.
    /// </summary>
    public string Language { get; set; } = "zh-CN";
    public string RegionCode { get; set; } = "";
    public string Status { get; set; } = "published";
}

/// <summary>
/// 云端的一个模版
/// </summary>
public class TemplateItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Orientation { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string ThumbnailUrl { get; set; } = "";

    /// <summary>
    /// 模版页面图（设计宽高），详情里才有
    /// </summary>
    public string PageImageUrl { get; set; } = "";
}

/// <summary>
/// 一页模版列表；未登录时 IsUnauthorized
/// </summary>
public class TemplateListResult
{
    /// <summary>
    /// IsUnauthorized is set only on a failed result whose HTTP status was 401.
    /// </summary>
    public bool IsSuccess { get; set; }
    public bool IsUnauthorized { get; set; }
    public bool HasMore { get; set; }
    public List<TemplateItem> Items { get; set; } = new List<TemplateItem>();
    public string ErrorMessage { get; set; } = "";
}

/// <summary>
/// 应用模版的结果：成功时带模版页的 Polotno JSON
/// </summary>
public class TemplateApplyResult
{
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; } = "";
    /// <summary>
    /// Empty when the detail data has no polotno field.
    /// </summary>
    public string TemplatePolotnoJsonText { get; set; } = "";
}

/// <summary>
/// 模版下载进度（0-100）
/// </summary>
public record TemplateApplyProgress(int Percent);
