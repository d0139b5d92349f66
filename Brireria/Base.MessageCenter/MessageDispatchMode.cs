namespace Base.MessageCenter;

/// <summary>
/// 订阅者在哪个线程上收到消息
/// </summary>
public enum MessageDispatchMode
{
    /// <summary>
    /// 在发布消息的线程上直接调用
    /// </summary>
    Publisher,

    /// <summary>
    /// 按订阅时的优先级经 UI 线程调用
    /// </summary>
    UI,
}
