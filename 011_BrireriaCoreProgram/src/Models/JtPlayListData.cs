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
}
