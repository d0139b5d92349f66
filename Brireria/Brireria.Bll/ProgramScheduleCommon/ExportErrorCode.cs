namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导出失败的原因
/// </summary>
public enum ExportErrorCode
{
    Unknown,
    Cancel,
    /// <summary>
    /// 排期里的节目不存在
    /// </summary>
    ProgramMissing,
    TranscodeFailed,
    ProtocolFailed,
    /// <summary>
    /// 素材文件不存在
    /// </summary>
    SourceMissing,
    /// <summary>
    /// 素材文件存在但读不出
    /// </summary>
    SourceUnreadable,
    SpaceNotEnough,
    CopyFailed,
    ThumbnailMissing,
    CommandWriteFailed,
}
