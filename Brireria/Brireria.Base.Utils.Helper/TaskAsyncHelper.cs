/*
 * Runs work on the shared BackgroundTaskQueue at medium priority and hands results to the UI
 * dispatcher. Run and RunAsync both funnel into RunWithParam, which awaits the queued function and
 * then posts or invokes the callback on the UI thread; on failure it logs and skips the callback.
 * RunWithParamAlwaysCallback calls back even on failure, passing a default result.
 * RunWithParamSync turns a callback-style operation into a Task that completes on the first of
 * result, external cancellation or thrown exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Threading;

namespace Brireria.Base.Utils.Helper;

public static class TaskAsyncHelper
{

    public static void ToUiDispatcher(Action action, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // When async is true the action is queued with Post; otherwise it goes through Invoke.
        if (async)
            UiDispatcherProvider.Post(action, ToUiDispatchPriority(priority));
        else
            UiDispatcherProvider.Invoke(action, ToUiDispatchPriority(priority));
    }

    private static UiDispatchPriority ToUiDispatchPriority(DispatcherPriority priority)
    {
        // Only ApplicationIdle, Background and Send keep their meaning; any other WPF priority,
        // such as Input or Render, is sent as Normal.
        return priority switch
        {
            DispatcherPriority.ApplicationIdle => UiDispatchPriority.ApplicationIdle,
            DispatcherPriority.Background => UiDispatchPriority.Background,
            DispatcherPriority.Send => UiDispatchPriority.Send,
            _ => UiDispatchPriority.Normal
        };
    }

    public static void RunAsync(Action action, Action? mainCallback = null, CancellationTokenSource? cancellationTokenSource = null)
    {
        // The action is wrapped as a function returning a dummy true so it can share the generic
        // path. Because async is forced on, the optional callback is posted rather than invoked.
        Run(() =>
        {
            action();
            return true;
        }, mainCallback == null ? null : _ => mainCallback(),  async:true, cancellationTokenSource: cancellationTokenSource);
    }

    public delegate TResult AsyncFunction<out TResult>();


    public static void Run<TResult>(AsyncFunction<TResult> asyncFunction, Action<TResult>? mainCallback = null,
        bool async = false, DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        // A placeholder parameter of true is passed because the wrapped function ignores it.
        RunWithParam(_ => asyncFunction(), true, mainCallback, async, priority, cancellationTokenSource);
    }

    public delegate TResult AsyncFunctionWithParam<out TResult, in TParam>(TParam param);


    /// <summary>
    /// Being async void, this cannot be awaited and its exceptions cannot be observed by the
    /// caller, which is why every exception is caught and logged below.
    /// </summary>
    public static async void RunWithParam<TResult, TParam>(AsyncFunctionWithParam<TResult, TParam> asyncFunction,
        TParam param = default!, Action<TResult>? mainCallback = null, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            var token = cancellationTokenSource?.Token ?? CancellationToken.None;
            // 交给统一后台队列，避免线程池被打满
            var result = await BackgroundTaskQueue.Instance.RunAsync(
                _ => asyncFunction(param),
                TaskPriority.Medium,
                token)
                .ConfigureAwait(false);

            // After ConfigureAwait(false) this code may run off the UI context, so the callback is
            // marshalled back through ToUiDispatcher; it runs only on success.
            if (mainCallback != null)
            {
                ToUiDispatcher(() => mainCallback(result), async, priority);
            }
        }
        catch (OperationCanceledException ex)
        {
            // 操作被取消，不需要功能处理，略过
            NLogHelper.LogInfo(LogModuleType.BACKHELPER, "TaskAsyncHelper.RunWithParam canceled: " + ex.Message);
        }
        catch (System.InvalidOperationException ex)
        {
            // ObjectDisposedException derives from InvalidOperationException, so it is also logged
            // here as a warning.
            NLogHelper.LogWarn(LogModuleType.BACKHELPER, "TaskAsyncHelper.RunWithParam skipped: " + ex.Message);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.GENERAL, "TaskAsyncHelper.RunWithParam GeneralError", ex);
        }
    }

    /// <summary>
    /// 无论成功/取消/异常都会回调 mainCallback（取消时 result 可能为 default）。
    /// </summary>
    public static async void RunWithParamAlwaysCallback<TResult, TParam>(AsyncFunctionWithParam<TResult, TParam> asyncFunction,
        TParam param = default!, Action<TResult>? mainCallback = null, bool async = false,
        DispatcherPriority priority = DispatcherPriority.Normal,
        CancellationTokenSource? cancellationTokenSource = null)
    {
        try
        {
            var token = cancellationTokenSource?.Token ?? CancellationToken.None;
            var result = await BackgroundTaskQueue.Instance.RunAsync(
                _ => asyncFunction(param),
                TaskPriority.Medium,
                token).ConfigureAwait(false);

            InvokeMainCallbackSafe(mainCallback, result, async, priority);
        }
        catch (OperationCanceledException ex)
        {
            NLogHelper.LogInfo(LogModuleType.BACKHELPER, "TaskAsyncHelper.RunWithParamAlwaysCallback canceled: " + ex.Message);
            // On every failure path the callback still runs, with default(TResult) such as null or
            // 0, which callers must read as no result.
            InvokeMainCallbackSafe(mainCallback, default, async, priority);
        }
        catch (System.InvalidOperationException ex)
        {
            NLogHelper.LogWarn(LogModuleType.BACKHELPER, "TaskAsyncHelper.RunWithParamAlwaysCallback skipped: " + ex.Message);
            InvokeMainCallbackSafe(mainCallback, default, async, priority);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.GENERAL, "TaskAsyncHelper.RunWithParamAlwaysCallback GeneralError", ex);
            InvokeMainCallbackSafe(mainCallback, default, async, priority);
        }
    }

    /// <summary>
    /// Exceptions from dispatching the callback are logged here. Otherwise a throwing callback,
    /// called inside the try block above, would fall into a catch and be invoked a second time with
    /// default.
    /// </summary>
    private static void InvokeMainCallbackSafe<TResult>(Action<TResult>? mainCallback, TResult result,
        bool async, DispatcherPriority priority)
    {
        if (mainCallback == null)
            return;
        try
        {
            ToUiDispatcher(() => mainCallback(result), async, priority);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.GENERAL, "TaskAsyncHelper.RunWithParamAlwaysCallback mainCallback error", ex);
        }
    }

    public static Task<TResult> RunWithParamSync<TResult>(
        Action<Action<TResult>> asyncFunction, CancellationToken? cancellationToken = default)
    {
        // The Try* calls below mean only the first outcome completes the task, whether that is the
        // callback result, external cancellation or a synchronous throw; later ones are ignored.
        var tcs = new TaskCompletionSource<TResult>();
        var cts = new CancellationTokenSource();
        CancellationTokenRegistration? registration = null;
        // ✅ 处理外部传入的取消令牌
        if (cancellationToken.HasValue)
        {
            // Registered only when a token is passed; cancelling it completes the task as
            // cancelled even if the operation calls back later.
            registration = cancellationToken.Value.RegisterSafe(() =>
            {
                if (tcs.TrySetCanceled(cancellationToken.Value))
                {
                    NLogHelper.LogInfo(LogModuleType.INTERFACE, "RunWithParamSync canceled by external token");
                }
                cts.Dispose();
            });
        }
        try
        {
            asyncFunction(res =>
            {
                try
                {
                    // A callback that arrives after cancellation is ignored. The registration is
                    // disposed either way, so a later cancellation no longer fires.
                    if (tcs.TrySetResult(res))
                    {
                        NLogHelper.LogInfo(LogModuleType.INTERFACE, $"RunWithParamSync callback received: {res}");
                    }
                }
                finally
                {
                    registration?.Dispose();
                    cts.Dispose();
                }
            });
        }
        catch (Exception ex)
        {
            // A synchronous throw from asyncFunction faults the returned task instead of escaping
            // to the caller.
            tcs.TrySetException(ex);
            registration?.Dispose();
            cts.Dispose();
        }

        return tcs.Task;
    }

    /// <summary>
    /// 安全注册 CancellationToken 回调
    /// </summary>
    private static CancellationTokenRegistration RegisterSafe(this CancellationToken token, Action callback)
    {
        try
        {
            return token.Register(() =>
            {
                try
                {
                    // An ObjectDisposedException raised by the callback is logged at debug level
                    // and not rethrown out of the cancellation.
                    callback();
                }
                catch (ObjectDisposedException e)
                {
                    NLogHelper.LogDebug(LogModuleType.BACKHELPER, "RunWithParamSync token callback ignored after dispose: " + e.Message);
                }
            });
        }
        catch (ObjectDisposedException e)
        {
            NLogHelper.LogDebug(LogModuleType.BACKHELPER, "RunWithParamSync token registration ignored after dispose: " + e.Message);
            // Register can throw ObjectDisposedException once the token's source is disposed; a
            // default registration is returned instead, and its Dispose does nothing.
            return default;
        }
    }
}
