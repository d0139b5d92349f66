/*
 * Describes a publish package for Newtonsoft camelCase serialization. Planlist groups protocol
 * files and resources as DesUnit lists, plus thumbnails and an AI watermark setting. Every list
 * starts empty, so an unused category is written as [] rather than null. Source and AiWaterMark
 * stay null until assigned.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 发布包：各协议文件（关系、方案、播放单、出播时间段、音乐组）、要上传的媒体与缩略图
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Planlist
{
    public Source Source { get; set; }

    public string Name { get; set; }

    public List<DesUnit> PlayRelations { get; set; } = new List<DesUnit>();

    public List<DesUnit> PlaySolutions { get; set; } = new List<DesUnit>();

    public List<DesUnit> Playlists { get; set; } = new List<DesUnit>();

    public List<DesUnit> ScheduleConstraints { get; set; } = new List<DesUnit>();

    public List<DesUnit> Audiolists { get; set; } = new List<DesUnit>();

    /// <summary>
    /// 媒体、字体等要上传的文件
    /// </summary>
    public List<DesUnit> Resources { get; set; } = new List<DesUnit>();

    public List<Thumbnail> Thumbnails { get; set; } = new List<Thumbnail>();

    public AiWaterMarkConfig AiWaterMark { get; set; }
}

/// <summary>
/// 发布包里的一个文件：协议文件带 Protocol 文本，媒体文件带本地路径 Url
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DesUnit
{
    /// <summary>
    /// 设备上的文件名
    /// </summary>
    public string FileName { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// 本地文件路径
    /// </summary>
    public string Url { get; set; }

    public string Md5 { get; set; }

    /// <summary>
    /// This is nullable, so a unit without a known size is written as null rather than 0.
    /// </summary>
    public long? Size { get; set; }

    /// <summary>
    /// 媒体类型（MediaTypeEnum 的名字）
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// 协议文件的内容
    /// </summary>
    public string Protocol { get; set; }
}

/// <summary>
/// 页面缩略图
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Thumbnail
{
    /// <summary>
    /// A thumbnail carries only a file name and an MD5, with no local path.
    /// </summary>
    public string FileName { get; set; }

    public string Md5 { get; set; }
}

/// <summary>
/// 设备绘制的 AI 水印
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AiWaterMarkConfig
{
    /// <summary>
    /// 位置（CommonAppConfig.AiWatermarkPosition）
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// Position and Visible are stored separately, so the position is kept while the watermark is
    /// hidden.
    /// </summary>
    public bool Visible { get; set; }
}
