/*
 * Runs a list of import or export items one at a time and sums up the run as success, failure or
 * cancellation, with the number of items finished. Each item's work delegate reports per-item
 * progress and failure codes through callbacks. Run folds those into an overall percentage and
 * stops at the first failed or cancelled item.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 批量导入导出的结果
/// </summary>
public enum BatchImportExportOutcome
{
    Success,
    Failed,
    Canceled,
}

/// <summary>
/// 批量中失败的一项
/// </summary>
public sealed class BatchImportExportItemResult
{
    public string Name { get; init; } = string.Empty;

    public string? ErrorMessage { get; init; }

    public ExportErrorCode ErrorCode { get; init; } = ExportErrorCode.Unknown;
}

/// <summary>
/// 批量导入导出的结果：逐项执行，遇到第一项失败或取消即停
/// </summary>
public sealed class BatchImportExportResult
{
    public BatchImportExportOutcome Outcome { get; init; }

    public int CompletedCount { get; init; }

    public int TotalCount { get; init; }

    public BatchImportExportItemResult? FailedItem { get; init; }

    public static BatchImportExportResult CanceledResult(int completedCount, int totalCount) => new()
    {
        Outcome = BatchImportExportOutcome.Canceled,
        CompletedCount = completedCount,
        TotalCount = totalCount,
    };

    /// <summary>
    /// 依次执行每一项。work 以 (项, 单项进度回调, 失败码回调) 执行一项；progress 报 (已完成数, 总数, 总百分比)。
    /// </summary>
    internal static BatchImportExportResult Run<T>(IReadOnlyList<T> items, Func<T, string> getName,
        Func<T, Action<ProgressStatus, int, string>, Action<ExportErrorCode>, bool> work,
        Action<int, int, int>? progress, CancellationToken cancellationToken)
    {
        for (var i = 0; i < items.Count; i++)
        {
            // Checked only before each item. If cancellation arrives during the last item and that
            // item still succeeds, the run reports Success.
            if (cancellationToken.IsCancellationRequested)
            {
                return CanceledResult(i, items.Count);
            }

            // A copy of the index is captured by the progress callback instead of the loop
            // variable.
            var completed = i;
            string? errorMessage = null;
            var errorCode = ExportErrorCode.Unknown;
            bool success;
            try
            {
                success = work(items[i], (status, value, message) =>
                {
                    if (status == ProgressStatus.Failed)
                    {
                        // A failure report only records its message for the result and is not
                        // forwarded as progress.
                        errorMessage = message;
                        return;
                    }
                    // The overall percentage blends the finished items with the current one. For
                    // example, with 3 items, while on the second (completed 1) and if
                    // CalculateOverallProgress gives 50, the result is (100 + 50) / 3 = 50.
                    progress?.Invoke(completed, items.Count,
                        (int)((completed * 100 + ImportExportShared.CalculateOverallProgress(status, value)) / items.Count));
                }, code => errorCode = code);
            }
            catch (OperationCanceledException)
            {
                return CanceledResult(i, items.Count);
            }

            if (!success)
            {
                // A false result counts as cancelled when the token fired or the work reported the
                // Cancel code. Otherwise it is a failure naming the item, with the last reported
                // message and code.
                return cancellationToken.IsCancellationRequested || errorCode == ExportErrorCode.Cancel
                    ? CanceledResult(i, items.Count)
                    : new BatchImportExportResult
                    {
                        Outcome = BatchImportExportOutcome.Failed,
                        CompletedCount = i,
                        TotalCount = items.Count,
                        FailedItem = new BatchImportExportItemResult { Name = getName(items[i]), ErrorMessage = errorMessage, ErrorCode = errorCode },
                    };
            }
            // Integer division, so 1 of 3 done reports 33.
            progress?.Invoke(i + 1, items.Count, (i + 1) * 100 / items.Count);
        }

        // An empty list reaches here at once and reports Success with 0 of 0.
        return new BatchImportExportResult { Outcome = BatchImportExportOutcome.Success, CompletedCount = items.Count, TotalCount = items.Count };
    }
}
