namespace Brireria.Core.AiBeautify.Model;

/// <summary>
/// AI 美化页状态，按整数存于 AiBeautifyPage.BeautifyStatus。同一状态的两种叫法取同一值。
/// </summary>
public enum BeautifyStatus
{
    /// <summary>已预写行，云任务尚未受理</summary>
    Submitting = 0,

    /// <summary>云任务进行中（TaskId 为云端历史 id）</summary>
    Running = 1,
    NotTerminal = Running,

    /// <summary>云端已完成，正在下载结果</summary>
    Downloading = 2,

    /// <summary>结果已落到本地，可展示</summary>
    Ready = 3,
    Succeeded = Ready,

    /// <summary>云端失败，或结果超出基线</summary>
    Failed = 4,

    /// <summary>结果下载/落盘失败，可重试下载</summary>
    LocalizeFailed = 5,
    CancelledDownload = LocalizeFailed,

    /// <summary>结果资源已过期，无法下载</summary>
    Expired = 6,

    /// <summary>已取消</summary>
    Cancelled = 7,
}
