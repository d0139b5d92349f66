namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 一次文件拷贝的结果
/// </summary>
public enum ResultStatus
{
    Success,
    Failed,
    Canceled,
}
