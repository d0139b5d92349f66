using Brireria.Base.Threading;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 防抖：间隔内的多次调用只执行最后一次（取最后一次的参数），在 UI 线程上执行。
/// 执行中再来的调用要等 action 调用 complete 之后，再执行其中最后一次。
/// </summary>
public class ActionDebouncer<T>
{
    private readonly TimeSpan _delay;
    private readonly object _lock = new object();
    private int _version;
    private bool _running;
    private (Action<T, Action> Action, T Param)? _pending;

    public ActionDebouncer(TimeSpan delay, T defaultParam = default)
    {
        _delay = delay;
    }

    /// <summary>
    /// immediately：不等间隔，尽快执行
    /// </summary>
    public void Debounce(Action<T, Action> action, T param, bool immediately = false)
    {
        int version;
        lock (_lock)
        {
            _pending = (action, param);
            version = ++_version;
        }

        _ = RunLaterAsync(version, immediately);
    }

    /// <summary>
    /// 丢弃尚未执行的调用
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _pending = null;
            _version++;
        }
    }

    private async Task RunLaterAsync(int version, bool immediately)
    {
        if (_delay > TimeSpan.Zero && !immediately)
        {
            await Task.Delay(_delay).ConfigureAwait(false);
        }

        UiDispatcherProvider.Post(() => TryRun(version));
    }

    private void TryRun(int version)
    {
        (Action<T, Action> Action, T Param) next;
        lock (_lock)
        {
            if (version != _version || _pending == null || _running)
            {
                return;
            }

            next = _pending.Value;
            _pending = null;
            _running = true;
        }

        int completed = 0;
        void Complete()
        {
            if (Interlocked.Exchange(ref completed, 1) == 1)
            {
                return;
            }

            int pendingVersion;
            lock (_lock)
            {
                _running = false;
                if (_pending == null)
                {
                    return;
                }

                pendingVersion = _version;
            }

            UiDispatcherProvider.Post(() => TryRun(pendingVersion));
        }

        try
        {
            next.Action(next.Param, Complete);
        }
        catch
        {
            Complete();
            throw;
        }
    }
}
