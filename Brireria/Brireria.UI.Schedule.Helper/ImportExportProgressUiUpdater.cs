/*
 * Carries progress from a background import or export onto the UI thread and writes it into a
 * ProgressWindow. Each report goes through Post, which queues a closure via UiDispatcherProvider.
 * The closure checks the disposed flag only when it runs, so reports already queued when Dispose
 * is called are dropped as well. Batch reports set the percent and a completed/total text. Single
 * reports pass status and progress to an apply action supplied by the caller.
 */
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.UI.Common.View;

namespace Brireria.UI.Schedule.Helper;

/// <summary>
/// 把后台导入导出的进度投递到进度窗；Dispose 之后（窗口关闭或已取消）不再更新
/// </summary>
public sealed class ImportExportProgressUiUpdater : IDisposable
{
    private readonly ProgressWindow _progressWindow;
    private readonly bool _isExport;
    /// <summary>
    /// Written by Dispose on any thread and read inside the queued closures on the UI thread.
    /// </summary>
    private volatile bool _disposed;

    /// <param name="isBatch">批量时用 ReportBatch 报进度，单项时用 ReportSingle</param>
    public ImportExportProgressUiUpdater(ProgressWindow progressWindow, bool isBatch, bool isExport)
    {
        _progressWindow = progressWindow;
        _isExport = isExport;
    }

    /// <summary>
    /// 批量：总百分比与“已完成/总数”文字
    /// </summary>
    public void ReportBatch(int completed, int total, int percent)
    {
        Post(() =>
        {
            _progressWindow.ProgressValue = percent;
            // The resource text receives completed as format argument 0 and total as argument 1.
            _progressWindow.StaticText = string.Format(
                ResourceDictionaryManager.GetResource(_isExport ? "Program_Export_Running_Batch" : "Program_Import_Running_Batch"), completed, total);
        });
    }

    /// <summary>
    /// 单项：在 UI 线程上以 apply 显示阶段与进度
    /// </summary>
    public void ReportSingle(ProgressStatus status, int progress, Action<ProgressStatus, int> apply)
    {
        Post(() => apply(status, progress));
    }

    private void Post(Action action)
    {
        UiDispatcherProvider.Post(() =>
        {
            // The flag is tested here, when the closure runs, rather than when Post queues it.
            if (!_disposed)
            {
                action();
            }
        });
    }

    public void Dispose()
    {
        _disposed = true;
    }
}
