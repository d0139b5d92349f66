/*
 * Holds optional settings for a device program-list query and flattens them into a string
 * dictionary. Every unset field is left out, so the device applies its defaults.
 */
namespace Brireria.Core.Device.Program.Model;

/// <summary>
/// 设备节目列表的查询条件，未设置的条件由设备取默认值
/// </summary>
public class GetDeviceProgramRequest
{
    public int? Page { get; set; }

    public int? PageSize { get; set; }

    /// <summary>
    /// 节目来源
    /// </summary>
    public List<int> SourceList { get; set; }

    public int? SortType { get; set; }

    /// <summary>
    /// ASC 或 DESC
    /// </summary>
    public string SortOrder { get; set; }

    public int? ProgramType { get; set; }

    /// <summary>
    /// 按名称搜索的关键字
    /// </summary>
    public string CompleteKeyword { get; set; }

    public bool? IsCompleteInfo { get; set; }

    /// <summary>
    /// 转为设备接口的查询参数
    /// </summary>
    public static Dictionary<string, string> ToDictionary(GetDeviceProgramRequest request)
    {
        var paramInfo = new Dictionary<string, string>();
        // Add skips null values, so an unset field shows up as an absent key, not an empty string.
        void Add(string key, object value)
        {
            if (value != null)
            {
                paramInfo[key] = value.ToString();
            }
        }

        Add("page", request.Page);
        Add("pageSize", request.PageSize);
        // SourceList [1, 4] becomes "1,4". A null list is skipped, but an empty list yields an
        // empty string.
        Add("sourceList", request.SourceList == null ? null : string.Join(",", request.SourceList));
        Add("sortType", request.SortType);
        Add("sortOrder", request.SortOrder);
        Add("programType", request.ProgramType);
        // An empty keyword is skipped the same way as null.
        Add("completeKeyword", string.IsNullOrEmpty(request.CompleteKeyword) ? null : request.CompleteKeyword);
        // true becomes "true", not "True".
        Add("isCompleteInfo", request.IsCompleteInfo?.ToString().ToLowerInvariant());
        return paramInfo;
    }
}
