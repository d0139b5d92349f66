/*
 * Checks that RunWithParamSync completes with the value passed to its callback, faults with an
 * exception thrown before any callback, and ends canceled once its token fires, even if the
 * callback runs afterward.
 */
using Brireria.Base.Utils.Helper;
using Xunit;

namespace Brireria.Tests.UtilsHelper;

/// <summary>
/// TaskAsyncHelper.RunWithParamSync turns a callback-style call into a Task.
/// </summary>
public class TaskAsyncHelperTests
{
    [Fact]
    public async Task RunWithParamSync_CompletesWithTheCallbackResult()
    {
        // The callback runs on a thread-pool thread, after the outer call has returned.
        var result = await TaskAsyncHelper.RunWithParamSync<string>(callback =>
            ThreadPool.QueueUserWorkItem(_ => callback("1.0.3.8.2")));

        Assert.Equal("1.0.3.8.2", result);
    }

    [Fact]
    public async Task RunWithParamSync_FaultsWhenTheCallThrowsBeforeCallingBack()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            TaskAsyncHelper.RunWithParamSync<bool>(_ => throw new InvalidOperationException("device offline")));

        Assert.Equal("device offline", ex.Message);
    }

    [Fact]
    public async Task RunWithParamSync_OutsideCancelEndsTheWait_AndALateCallbackIsIgnored()
    {
        using var cancel = new CancellationTokenSource();
        Action<int>? callback = null;
        // The callback is only stored, never called, so the task stays pending until the token is
        // canceled.
        var task = TaskAsyncHelper.RunWithParamSync<int>(cb => callback = cb, cancel.Token);
        Assert.False(task.IsCompleted);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);

        // A callback after cancellation must leave the task canceled.
        callback!(7);
        Assert.True(task.IsCanceled);
    }
}
