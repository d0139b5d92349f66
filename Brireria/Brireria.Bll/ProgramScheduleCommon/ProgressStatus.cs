namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导入导出的阶段。Fail 与 Failed 是同一状态的两种写法。
/// </summary>
public enum ProgressStatus
{
    Transcoding,
    ProtocolProcessing,
    MediaCopy,
    Finish,
    Failed,
    Fail = Failed,
}
