using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Base.DB.DAL.DBModels;

/// <summary>
/// 媒体文件的 MD5 缓存，按文件大小与修改时间判断是否仍有效
/// </summary>
public class MediaStoreEntity : DBBaseEntity
{
    [Key]
    public string Uuid { get; set; }

    public string FilePath { get; set; }

    public string Md5 { get; set; }

    public long FileSize { get; set; }

    public DateTime LastWriteTime { get; set; }

    /// <summary>
    /// AI 生成的媒体（发布时加 AI 水印）
    /// </summary>
    public bool IsAiGenerated { get; set; }
}
