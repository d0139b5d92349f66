/*
 * Keeps an in-process map from message key to subscriptions, guarded by one lock. Publish copies
 * the key's list under the lock and then calls each handler outside it, so handlers may subscribe
 * or unsubscribe during delivery without changing the current round. Each subscription decides its
 * own thread: Publisher mode calls it inline, while UI mode goes through UiDispatcherProvider,
 * posted when async and invoked otherwise. A handler that throws is logged, and the remaining
 * subscribers still get the message.
 */
using System.Windows.Threading;
using Brireria.Base.Log;
using Brireria.Base.Threading;

namespace Base.MessageCenter;

/// <summary>
/// 进程内消息中心：按消息键订阅、退订、发布。
/// 不带 DispatcherPriority 的重载不涉及 WPF；带的重载把优先级按数值换成 UiDispatchPriority。
/// </summary>
public class MessageCenter
{
    public static MessageCenter Instance { get; } = new();

    /// <summary>
    /// Lists keep insertion order, so delivery follows the order of Subscribe calls. The same
    /// handler may be added more than once under a key and is then called once per entry.
    /// </summary>
    private readonly Dictionary<string, List<Subscription>> _subscriptions = new();
    private readonly object _locker = new();

    /// <summary>
    /// Unsubscribe matches on Handler alone, so entries for one handler with different modes or
    /// priorities are all removed together.
    /// </summary>
    private sealed record Subscription(EventHandler<MessageEventArgs> Handler, bool IsAsync,
        UiDispatchPriority Priority, MessageDispatchMode DispatchMode);

    /// <summary>
    /// 订阅：消息在发布它的线程上送达
    /// </summary>
    public void Subscribe(string key, EventHandler<MessageEventArgs> handler) =>
        Add(key, new Subscription(handler, false, UiDispatchPriority.Normal, MessageDispatchMode.Publisher));

    /// <summary>
    /// 订阅。dispatchMode 为 UI 时经 UI 线程按 dispatcherPriority 送达，isAsync 为 true 时投递后不等待。
    /// （WPF 类型的参数都在必填位置上，只传键和处理方法的调用不会牵涉 WPF。）
    /// </summary>
    public void Subscribe(string key, EventHandler<MessageEventArgs> handler, bool isAsync,
        DispatcherPriority dispatcherPriority, MessageDispatchMode dispatchMode = MessageDispatchMode.Publisher) =>
        Add(key, new Subscription(handler, isAsync, (UiDispatchPriority)(int)dispatcherPriority, dispatchMode));

    /// <summary>
    /// 订阅：同步送达，dispatchMode 取默认
    /// </summary>
    public void Subscribe(string key, EventHandler<MessageEventArgs> handler, DispatcherPriority dispatcherPriority) =>
        Subscribe(key, handler, false, dispatcherPriority);

    /// <summary>
    /// 退订该键下这个处理方法的所有订阅
    /// </summary>
    public void Unsubscribe(string key, EventHandler<MessageEventArgs> handler)
    {
        lock (_locker)
        {
            if (_subscriptions.TryGetValue(key, out var list))
            {
                // A key whose list becomes empty stays in the dictionary; Publish then copies an
                // empty array and delivers nothing.
                list.RemoveAll(s => s.Handler == handler);
            }
        }
    }

    /// <summary>
    /// 按 e.Key 发给此刻的所有订阅者
    /// </summary>
    public void Publish(object? sender, MessageEventArgs e)
    {
        Subscription[] subscriptions;
        lock (_locker)
        {
            if (!_subscriptions.TryGetValue(e.Key, out var list))
            {
                return;
            }
            subscriptions = list.ToArray();
        }

        foreach (var subscription in subscriptions)
        {
            Deliver(subscription, sender, e);
        }
    }

    /// <summary>
    /// 投递到 UI 线程，按 priority 发布
    /// </summary>
    public void Publish(object? sender, MessageEventArgs e, DispatcherPriority priority) =>
        UiDispatcherProvider.Post(() => Publish(sender, e), (UiDispatchPriority)(int)priority);

    private void Add(string key, Subscription subscription)
    {
        lock (_locker)
        {
            if (!_subscriptions.TryGetValue(key, out var list))
            {
                // The first subscription for a key creates its list; later ones append to it.
                _subscriptions[key] = list = new List<Subscription>();
            }
            list.Add(subscription);
        }
    }

    private static void Deliver(Subscription subscription, object? sender, MessageEventArgs e)
    {
        void Call()
        {
            // 一个订阅者出错不影响其他订阅者
            try
            {
                subscription.Handler(sender, e);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Common, $"MessageCenter handler failed, key={e.Key}", ex);
            }
        }

        // Any mode other than UI calls the handler on the current thread and ignores the stored
        // priority and IsAsync.
        if (subscription.DispatchMode != MessageDispatchMode.UI)
            Call();
        else if (subscription.IsAsync)
            UiDispatcherProvider.Post(Call, subscription.Priority);
        else
            UiDispatcherProvider.Invoke(Call, subscription.Priority);
    }
}
