namespace Brireria.Core.AiBeautify.Model;

/// <summary>
/// AI 美化终态的未读/已读，按整数存于 AiBeautifyPage.AiNotifyState。同一状态的两种叫法取同一值。
/// </summary>
public enum AiNotifyState
{
    /// <summary>未到终态（美化中、待提交等）</summary>
    None = 0,

    /// <summary>成功未读</summary>
    WaitingReadAck = 1,
    SucceededUnread = WaitingReadAck,

    /// <summary>失败未读</summary>
    FailedWaitingReadAck = 2,
    FailedUnread = FailedWaitingReadAck,

    /// <summary>已读</summary>
    Read = 3,
}
