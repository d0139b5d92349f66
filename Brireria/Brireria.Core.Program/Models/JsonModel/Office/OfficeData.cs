/*
 * Holds the metadata of a document media item, written to JSON with camelCase names. When Type is
 * PAGE_SWITCH or PAGE_SWITCH_TABLE, a OnePageDuration from 1 to 99 is read as seconds and
 * multiplied by 1000 when the program is normalized, so 30 becomes 30000. Values of 100 and up are
 * left as they are.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel.Office;

/// <summary>
/// 文档（Word/Excel/PPT/PDF）的 Metadata
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class OfficeData
{
    /// <summary>
    /// 显示方式
    /// </summary>
    public SwitchingType Type { get; set; }

    /// <summary>
    /// 每页时长（毫秒；旧数据为秒）
    /// </summary>
    public long OnePageDuration { get; set; }

    public OfficeDataType OfficeType { get; set; }

    public string Guid { get; set; }

    /// <summary>
    /// 源文档路径
    /// </summary>
    public string OfficeOrgPath { get; set; }

    /// <summary>
    /// 文档转出的各页图片
    /// </summary>
    public List<string> ImagePaths { get; set; } = new List<string>();

    /// <summary>
    /// 是否仍在转换
    /// </summary>
    public bool IsOfficeAnalysisInProgress { get; set; }

    /// <summary>
    /// 表格固定行数，大于 0 时固定行裁成 HeadImagePath 单独下发
    /// </summary>
    public int FixedRows { get; set; }

    public string HeadImagePath { get; set; }

    /// <summary>
    /// Word：是否自动排版（按窗口大小重排）、是否保留页边距
    /// </summary>
    public bool IsAuto { get; set; }

    public bool HasMargin { get; set; }

    public string ImageType { get; set; }

    public int InAnimationType { get; set; }

    public long InAnimationDuration { get; set; }

    /// <summary>
    /// Starts as a new instance. TwinkleAttributes has no initializer, so it stays null until
    /// something sets it.
    /// </summary>
    public ScrollAttributes ScrollAttributes { get; set; } = new ScrollAttributes();

    public TwinkleAttributes TwinkleAttributes { get; set; }
}
