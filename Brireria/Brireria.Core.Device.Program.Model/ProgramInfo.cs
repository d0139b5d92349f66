namespace Brireria.Core.Device.Program.Model;

/// <summary>
/// 设备上的一个节目
/// </summary>
public class ProgramInfo
{
    public string id { get; set; }

    /// <summary>
    /// 业务节目唯一标识
    /// </summary>
    public string identifier { get; set; }

    public string name { get; set; }

    /// <summary>
    /// 缩略图地址，相对路径时由设备地址补全
    /// </summary>
    public string thumbnailUrl { get; set; }

    /// <summary>
    /// 播放状态：0 未播放，1 播放中，2 暂停
    /// </summary>
    public int statusCode { get; set; }

    /// <summary>
    /// 节目来源，4 为 U 盘即插即播
    /// </summary>
    public int source { get; set; }

    public DeviceProgramType programType { get; set; }

    public ProgramBaseInfo programBaseInfo { get; set; }
}

/// <summary>
/// 节目基本信息
/// </summary>
public class ProgramBaseInfo
{
    /// <summary>
    /// 时长（毫秒）
    /// </summary>
    public int duration { get; set; }
}

/// <summary>
/// 设备节目类型
/// </summary>
public enum DeviceProgramType
{
    Normal = 0,
    PlayList = 1,
    Schedule = 2,
}

/// <summary>
/// 设备节目列表
/// </summary>
public class DevicePlayListData
{
    public List<ProgramInfo> programInfos { get; set; } = new List<ProgramInfo>();
}

/// <summary>
/// 节目统计
/// </summary>
public class ProgramCountInfo
{
}

/// <summary>
/// 节目统计请求
/// </summary>
public class DeviceProgramCountRequest
{
}

/// <summary>
/// 要删除的播单
/// </summary>
public class SolutionListData
{
}
