/*
 * Runs exports one at a time. A process-wide, one-slot semaphore is taken before the work is
 * handed to the background queue at medium priority, and it is released when that run ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Base.Threading;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 单项导出排队执行：同一时间只有一个导出在后台队列里运行，其余等它结束
/// </summary>
public static class SingleExportQueueRunner
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<bool> RunAsync(BackgroundTaskQueue queue, Func<CancellationToken, bool> work, CancellationToken cancellationToken)
    {
        // The wait can be canceled. The try block starts only after the slot is acquired, so a
        // canceled wait never releases a slot it did not take.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await queue.RunAsync(work, TaskPriority.Medium, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }
}
