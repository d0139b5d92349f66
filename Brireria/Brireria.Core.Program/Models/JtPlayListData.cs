using Newtonsoft.Json;
using Brireria.Core.Program.Model.Data;

namespace Brireria.Core.Program.Models;

/// <summary>
/// 交通屏（JT）节目
/// </summary>
public class JtPlayListData : PlayListData
{
    /// <summary>
    /// JT 节目号
    /// </summary>
    [JsonProperty("jtProgramId")]
    public int JTProgramId { get; set; }

    /// <summary>
    /// 发布时只更新部分内容（局部更新）
    /// </summary>
    [JsonProperty("isPartialUpdate")]
    public bool IsPartialUpdate { get; set; }

    /// <summary>
    /// 局部更新的区域号
    /// </summary>
    [JsonProperty("partialUpdateId")]
    public int PartialUpdateID { get; set; }
}
