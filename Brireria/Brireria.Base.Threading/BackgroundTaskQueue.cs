/*
 * Limits how many synchronous jobs run at once with a semaphore. Each RunAsync call starts a pool
 * task that waits for a slot, runs the work on that thread and releases the slot in finally. A
 * thread-static flag marks threads running a job, so nested calls run inline.
 */
namespace Brireria.Base.Threading;

/// <summary>
/// 统一后台队列：同时最多运行 CPU 核数（至少 2）个任务，其余排队等空位，避免线程池被打满。
/// 现有优先级只有一档，按排队先后取用。
/// </summary>
public sealed class BackgroundTaskQueue
{
    /// <summary>
    /// For example, 1 core gives 2 slots and 8 cores give 8.
    /// </summary>
    public static BackgroundTaskQueue Instance { get; } = new(Math.Max(2, Environment.ProcessorCount));

    /// <summary>
    /// 当前线程正在执行队列里的任务
    /// </summary>
    [ThreadStatic] private static bool _inJob;

    private readonly SemaphoreSlim _slots;

    internal BackgroundTaskQueue(int concurrency)
    {
        _slots = new SemaphoreSlim(concurrency);
    }

    /// <summary>
    /// 排队执行 work。取消令牌在开始前触发时任务被取消，work 抛出的异常由返回的任务带出。
    /// </summary>
    public Task<T> RunAsync<T>(Func<CancellationToken, T> work, TaskPriority priority = TaskPriority.Medium,
        CancellationToken cancellationToken = default)
    {
        // 任务里再排队并等待的任务就地执行：若它也去等空位，而空位都被等它的任务占着，就会互等死锁。
        if (_inJob)
        {
            // On the inline path a cancelled token gives a cancelled task, while another token's
            // OperationCanceledException or any other exception gives a faulted task; nothing is
            // thrown to the caller.
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                return Task.FromResult(work(cancellationToken));
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return Task.FromCanceled<T>(cancellationToken);
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }

        // Passing the token to Task.Run as well means a token cancelled before the task starts
        // yields a cancelled task without waiting for a slot.
        return Task.Run(async () =>
        {
            await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Set after the await because the continuation may resume on another thread; work
                // is synchronous, so the flag stays on the thread that runs it.
                _inJob = true;
                // Checked again after getting a slot, so a job cancelled while queued does not
                // run.
                cancellationToken.ThrowIfCancellationRequested();
                return work(cancellationToken);
            }
            finally
            {
                _inJob = false;
                _slots.Release();
            }
        }, cancellationToken);
    }
}
