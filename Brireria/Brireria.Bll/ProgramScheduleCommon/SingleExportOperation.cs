/*
 * Holds the outcome of one export. It starts as Running and moves to Success, Failed or Canceled
 * exactly once. All three Try methods go through one locked check, so whichever thread gets there
 * first sets the result, and later attempts return false without changing it.
 */
namespace Brireria.Bll.ProgramScheduleCommon;

public enum SingleExportStatus
{
    Running,
    Success,
    Failed,
    Canceled,
}

/// <summary>
/// 单项导出的结果
/// </summary>
public sealed record SingleExportResult(SingleExportStatus Status, string? Error = null, ExportErrorCode ErrorCode = ExportErrorCode.Unknown);

/// <summary>
/// 单项导出的状态：完成、失败、取消只落定一次，先到者为准（导出线程与界面线程都会写）
/// </summary>
public sealed class SingleExportOperation
{
    private readonly object _lock = new();

    public SingleExportResult Result { get; private set; } = new(SingleExportStatus.Running);

    /// <summary>
    /// TryComplete(false) records Failed with no message and ExportErrorCode.Unknown.
    /// </summary>
    public bool TryComplete(bool success) => TrySet(success ? new(SingleExportStatus.Success) : new(SingleExportStatus.Failed));

    public bool TryFail(string? error = null, ExportErrorCode errorCode = ExportErrorCode.Unknown) =>
        TrySet(new(SingleExportStatus.Failed, error, errorCode));

    public bool TryCancel() => TrySet(new(SingleExportStatus.Canceled, null, ExportErrorCode.Cancel));

    private bool TrySet(SingleExportResult result)
    {
        lock (_lock)
        {
            if (Result.Status != SingleExportStatus.Running)
            {
                return false;
            }
            Result = result;
            return true;
        }
    }
}
