/*
 * Marshals work to a UI thread through two injected delegates: one says whether the caller is
 * already on that thread, the other queues an action there. InvokeAsync and Invoke run directly
 * when already on the UI thread. Otherwise they post a wrapper that completes a
 * TaskCompletionSource with the result, the cancellation or the exception.
 */
namespace Brireria.Base.Threading;

/// <summary>
/// UI 线程调度器，不依赖 WPF：由“当前是否在 UI 线程”和“向 UI 线程投递”两个委托组成，
/// App 启动时用 WPF 的 Dispatcher 创建。
/// </summary>
public sealed class UiDispatcher
{
    private readonly Func<bool> _checkAccess;
    private readonly Action<Action, UiDispatchPriority> _post;

    public UiDispatcher(Func<bool> checkAccess, Action<Action, UiDispatchPriority> post)
    {
        _checkAccess = checkAccess;
        _post = post;
    }

    public bool CheckAccess() => _checkAccess();

    /// <summary>
    /// 投递到 UI 线程，不等待
    /// </summary>
    public void Post(Action action, UiDispatchPriority priority) => _post(action, priority);

    /// <summary>
    /// 在 UI 线程上运行异步函数并等它的结果；已在 UI 线程时直接运行。开始前已取消时以取消结束。
    /// </summary>
    public Task<T> InvokeAsync<T>(Func<Task<T>> func, UiDispatchPriority priority, CancellationToken cancellationToken = default)
    {
        // On the UI thread func runs at once and its task is returned unchanged, so the token is
        // not checked on this path.
        if (CheckAccess())
        {
            return func();
        }

        // Continuations run asynchronously, so code awaiting the result does not resume inside the
        // posted UI work item.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(async () =>
        {
            // Checked when the UI thread picks up the item, so a token cancelled while the item is
            // queued skips func entirely.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                completion.TrySetResult(await func());
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException from func cancels the task with the caller's
                // token, even if a different token was cancelled.
                completion.TrySetCanceled(cancellationToken);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }, priority);
        return completion.Task;
    }

    /// <summary>
    /// 在 UI 线程上执行并等它完成；已在 UI 线程时直接执行。异常抛回调用方。
    /// </summary>
    public void Invoke(Action action, UiDispatchPriority priority)
    {
        if (CheckAccess())
        {
            action();
            return;
        }

        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() =>
        {
            try
            {
                action();
                completion.TrySetResult(true);
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }, priority);
        // Blocks the calling thread until the UI thread runs the action; GetResult rethrows the
        // original exception, not an AggregateException. If the UI thread is itself waiting on
        // this caller, neither can proceed.
        completion.Task.GetAwaiter().GetResult();
    }
}
