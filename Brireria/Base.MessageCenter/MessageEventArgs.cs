/*
 * Immutable message payload. The key selects the subscribers in MessageCenter, and both data
 * values are optional and untyped, so receivers must cast them.
 */
namespace Base.MessageCenter;

/// <summary>
/// 消息：Key 为消息键，Data 为本次数据，OldData 为附带的另一份数据（如变化前的值）
/// </summary>
public class MessageEventArgs : EventArgs
{
    public MessageEventArgs(string key, object? data = null, object? oldData = null)
    {
        Key = key;
        Data = data;
        OldData = oldData;
    }

    public string Key { get; }

    public object? Data { get; }

    public object? OldData { get; }
}
