/*
 * Polls one cloud history record until it ends. Each round checks cancellation, asks
 * AiCommonGateway for the record, and returns on a failed query, completion or failure. Otherwise
 * it reports a changed step, checks the deadline and waits one interval before polling again.
 */
using Brireria.Base.Log;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using Brireria.Core.AiCommon.Progress;

namespace Brireria.Core.AiCommon.Api;

/// <summary>
/// 等待云任务结束：按间隔查询历史状态，步骤变化时回报进度，完成、失败或超时后返回。
/// </summary>
public sealed class AiCommonHistoryWaiter
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan WaitTimeout = TimeSpan.FromMinutes(10);

    private readonly AiCommonGateway _gateway;
    private readonly TimeSpan _pollInterval;

    public AiCommonHistoryWaiter(AiCommonGateway gateway, TimeSpan? pollInterval = null)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        // The interval is two seconds unless the caller passes another value.
        _pollInterval = pollInterval ?? DefaultPollInterval;
    }

    public async Task<AiCommonHistoryResult> WaitAsync(long historyId, Action<AiCommonStepProgress>? onProgress, CancellationToken cancellationToken)
    {
        // Using UTC keeps the ten-minute deadline unaffected by local clock shifts.
        var deadline = DateTime.UtcNow + WaitTimeout;
        int? lastStep = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (record, error) = await _gateway.GetHistoryStatusAsync(historyId, cancellationToken).ConfigureAwait(false);
            if (record == null)
            {
                return new AiCommonHistoryResult { Error = error ?? new AiCommonError(AiCommonError.UnknownCode) };
            }
            if (record.Status == AiCommonHistoryRecord.StatusCompleted)
            {
                // Completion without result data returns IsSuccess false, with the record
                // attached.
                return new AiCommonHistoryResult { IsSuccess = !string.IsNullOrWhiteSpace(record.ResultData), Record = record };
            }
            if (record.Status == AiCommonHistoryRecord.StatusFailed)
            {
                // A failed task returns the record with no Error set, unlike a failed query or a
                // timeout.
                return new AiCommonHistoryResult { Record = record };
            }
            // lastStep starts as null, so the first poll with a step value reports it; a repeated
            // step is not reported again.
            if (record.Step != lastStep)
            {
                lastStep = record.Step;
                onProgress?.Invoke(new AiCommonStepProgress { StepIndex = record.Step, Title = record.StepTitle, Subtitle = record.StepSubtitle });
            }
            // The deadline is checked after the status, so a poll past ten minutes that finds the
            // task complete still succeeds.
            if (DateTime.UtcNow >= deadline)
            {
                NLogHelper.LogWarn(LogModuleType.AI, $"【AiCommon】HistoryWait timeout hid={historyId}");
                return new AiCommonHistoryResult { Record = record, Error = new AiCommonError(AiCommonError.UnknownCode, "timeout") };
            }
            // A cancel during the delay throws here, just as the check at the top of the loop
            // would.
            await Task.Delay(_pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }
}
