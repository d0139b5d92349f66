using System.Windows.Threading;
using Brireria.Base.Threading;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// Helpers for running work on the UI thread.
/// </summary>
public static class UiDispatcherHelper
{
    /// <summary>
    /// 在 UI 线程上执行 action，执行完（或抛出）时任务结束
    /// </summary>
    public static Task InvokeAsync(Action action)
    {
        // Continuations run asynchronously, so code awaiting this task does not run inside the
        // dispatcher callback when SetResult is called.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcherProvider.Post(() =>
        {
            try
            {
                action();
                done.SetResult();
            }
            catch (Exception e)
            {
                // An exception from action reaches the caller through the returned task instead of
                // the dispatcher.
                done.SetException(e);
            }
        });
        return done.Task;
    }

    /// <summary>
    /// 投递到 UI 线程，按 priority 排队
    /// </summary>
    public static void Post(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // This returns without waiting for action to run.
        TaskAsyncHelper.ToUiDispatcher(action, true, priority);
    }
}
