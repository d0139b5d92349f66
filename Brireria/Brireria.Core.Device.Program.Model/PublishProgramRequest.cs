namespace Brireria.Core.Device.Program.Model;

/// <summary>
/// 发布文件的一段：设备把 Data（Base64）接在文件的 Offset 处，收满 Size 字节时文件完整
/// </summary>
public class ProgramFileChunk
{
    /// <summary>
    /// 设备上的文件名
    /// </summary>
    public string FileName { get; set; }

    public string Md5 { get; set; }

    public long Size { get; set; }

    public long Offset { get; set; }

    public string Data { get; set; }
}

/// <summary>
/// 发布节目：Files 所列文件（协议文件、媒体、缩略图）都已上传，设备把节目加入节目列表
/// </summary>
public class PublishProgramRequest
{
    /// <summary>
    /// 业务节目唯一标识（节目或排期的 UUID）
    /// </summary>
    public string Identifier { get; set; }

    public string Name { get; set; }

    public DeviceProgramType ProgramType { get; set; }

    public List<string> Files { get; set; } = new List<string>();
}
