/*
 * A contract for running per-page beautification tasks, each identified by playlist UUID plus page
 * UUID. Progress for every page flows through the single ProgressChanged event, so handlers must
 * filter by those two keys. Callers can also ask whether a page's task is live in this process and
 * when it started.
 */
namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>AI 美化任务服务：提交、取消、续接、重试下载与进度推送。</summary>
    public interface IAiBeautifyTaskService
    {
        /// <summary>进度推送事件。</summary>
        event Action<AiBeautifyTaskProgressEvent>? ProgressChanged;

        Task SubmitAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken = default);

        Task CancelAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);

        /// <summary>页被再次打开时按行内 taskId 续接。</summary>
        Task<bool> ResumeByTaskIdAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);

        /// <summary>云账号登录成功后续接上次运行留下的任务。</summary>
        Task ResumePersistedAfterLoginAsync(CancellationToken cancellationToken = default);

        /// <summary>重试下载失败的结果。</summary>
        Task<bool> RetryLocalizeAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default);

        bool IsRunningInProcess(string playListUuid, string pageUuid);

        bool TryGetActiveStartedAtUtc(string playListUuid, string pageUuid, out DateTime startedAtUtc);
    }
}
