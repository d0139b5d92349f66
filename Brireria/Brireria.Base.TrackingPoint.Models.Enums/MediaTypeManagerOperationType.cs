namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 节目编辑埋点的操作类型
/// </summary>
public enum MediaTypeManagerOperationType
{
    /// <summary>
    /// Member names are reported as text, so renaming changes the reported values.
    /// </summary>
    UploadOrAdd,
    DelPage,
    PlayListImportMusic,
    切换到属性tab,
    切换到时长tab,
    节目修改分辨率,
}
