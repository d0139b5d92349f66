using Base.MessageCenter;
using Brireria.Base.Threading;
using Xunit;

namespace Brireria.Tests.Threading;

/// <summary>
/// The background queue and the message center that the later parts' jobs run through. They are
/// tested here directly: no 007 class reaches them on plain .NET (TaskAsyncHelper's queue methods
/// all take WPF's DispatcherPriority, and 007 publishes no message).
/// </summary>
public class BaseQueueAndMessageTests
{
    [Fact]
    public async Task BackgroundTaskQueue_JobThatQueuesAndWaitsOnAnother_DoesNotDeadlock()
    {
        var queue = new BackgroundTaskQueue(1);

        var result = await queue.RunAsync(token => queue.RunAsync(_ => 21, TaskPriority.Medium, token).Result * 2,
            TaskPriority.Medium).WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(42, result);
    }

    [Fact]
    public async Task BackgroundTaskQueue_RunsQueuedWorkInTurn_CancelledWorkNeverRuns_ErrorsComeBack()
    {
        var queue = new BackgroundTaskQueue(1);
        var started = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var first = queue.RunAsync(_ =>
        {
            started.Set();
            return release.Wait(TimeSpan.FromSeconds(10));
        });
        Assert.True(started.Wait(TimeSpan.FromSeconds(10)));
        using var cancel = new CancellationTokenSource();
        var ran = false;
        var cancelled = queue.RunAsync(_ => ran = true, TaskPriority.Medium, cancel.Token);
        var failing = queue.RunAsync<int>(_ => throw new IOException("disk full"));

        cancel.Cancel();
        release.Set();

        Assert.True(await first);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        Assert.False(ran);
        Assert.Equal("disk full", (await Assert.ThrowsAsync<IOException>(() => failing)).Message);
    }

    [Fact]
    public void MessageCenter_DeliversToSubscribersUntilTheyUnsubscribe()
    {
        var key = $"DeviceStateChanged_{Guid.NewGuid():N}";
        var received = new List<object?>();
        void OnMessage(object? sender, MessageEventArgs e) => received.Add(e.Data);
        void OnMessageThrows(object? sender, MessageEventArgs e) => throw new InvalidOperationException();

        MessageCenter.Instance.Subscribe(key, OnMessageThrows);
        MessageCenter.Instance.Subscribe(key, OnMessage);
        MessageCenter.Instance.Publish(this, new MessageEventArgs(key, 1));
        MessageCenter.Instance.Publish(this, new MessageEventArgs(key + "_other", 2));
        MessageCenter.Instance.Unsubscribe(key, OnMessage);
        MessageCenter.Instance.Publish(this, new MessageEventArgs(key, 3));

        Assert.Equal([1], received);
    }
}
