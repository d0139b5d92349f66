using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel.USBProgram;

/// <summary>
/// 命令文件里的一个导出项（节目或排期）
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ProgramInfo
{
    public string Name { get; set; }

    /// <summary>
    /// 协议入口文件的 MD5，取不到时为节目或排期的 UUID
    /// </summary>
    public string Identifier { get; set; }

    /// <summary>
    /// 插上 U 盘后播放
    /// </summary>
    public bool IsPlay { get; set; }

    /// <summary>
    /// 导入到设备
    /// </summary>
    public bool IsImport { get; set; }

    /// <summary>
    /// 导入时覆盖设备上的同名项
    /// </summary>
    public bool IsOverride { get; set; }

    /// <summary>
    /// 文件总大小（字节）
    /// </summary>
    public long Size { get; set; }

    /// <summary>
    /// program 下的目录名
    /// </summary>
    public string Url { get; set; }

    public string ThumbnailName { get; set; }

    public string Version { get; set; }
}
