namespace Brireria.Base.Utils.Models.Enum;

/// <summary>
/// 媒体库中文件的类型
/// </summary>
public enum MediaStoreType
{
    Picture,
    Gif,
    Video,
}
