/*
 * Holds the process-wide UiDispatcher in a static property and forwards to it; Initialize swaps
 * it. The default instance reports every thread as the UI thread and runs posted actions inline.
 */
namespace Brireria.Base.Threading;

/// <summary>
/// 全局 UI 线程调度入口。App 启动时交入 WPF Dispatcher；未交入时（如测试）一切在调用线程上就地执行。
/// </summary>
public static class UiDispatcherProvider
{
    public static UiDispatcher Current { get; private set; } = new(() => true, (action, _) => action());

    public static void Initialize(UiDispatcher dispatcher) => Current = dispatcher;

    public static bool IsOnUiThread() => Current.CheckAccess();

    public static void Post(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal) =>
        Current.Post(action, priority);

    /// <summary>
    /// 在 UI 线程上执行，返回它完成（或出错）的任务
    /// </summary>
    public static Task InvokeAsync(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal)
    {
        // Unlike UiDispatcher.InvokeAsync, this always posts, even on the UI thread; with the
        // default dispatcher the action runs inline and the returned task is already complete.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                action();
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
        }, priority);
        return completion.Task;
    }

    public static void Invoke(Action action, UiDispatchPriority priority = UiDispatchPriority.Normal) =>
        Current.Invoke(action, priority);
}
