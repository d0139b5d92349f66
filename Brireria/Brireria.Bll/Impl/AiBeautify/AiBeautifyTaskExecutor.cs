/*
 * Drives one page's AI beautify job from submission to a locally stored result, and also resumes,
 * retries or cancels it. Every entry point first takes the shared task slot, then records itself
 * as the single active task under _ctsGate, so CancelAsync and IsRunningInProcess can find its
 * token source, page and cloud history id. Each state change goes through UpsertStatus, which
 * writes the repository row, refreshes the memory cache and broadcasts to the status feed, while
 * Raise pushes progress and terminal events to ProgressChanged subscribers. A normal run writes
 * Submitting, then Running with the cloud history id, waits on the cloud, localizes the result
 * files and finally writes Ready.
 */
using System.IO;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Asset;
using Brireria.Core.AiBeautify.Interface;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiBeautify.Repository;
using Brireria.Core.AiCommon.Api;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.AiCommon.Model;
using Brireria.Core.AiCommon.Progress;
using Brireria.Core.AiCommon.Slot;

namespace Brireria.Bll.Impl.AiBeautify
{

    /// <summary>AI 美化主流程执行器，负责提交、恢复、取消与状态广播。</summary>
    public sealed class AiBeautifyTaskExecutor : IAiBeautifyTaskService
    {
        /// <summary>
        /// Codes carried in the ErrorCode of Failed events. ErrorUnknown is the fallback whenever
        /// neither a gateway error nor a history record supplies a code.
        /// </summary>
        private const int ErrorUnknown = -999;
        /// <summary>
        /// Raised whenever TryAcquire on the task slot fails, so callers can tell a busy slot apart
        /// from a real task failure.
        /// </summary>
        private const int ErrorTaskSlotBusy = 60012;
        /// <summary>
        /// Compared with the failure code of a waited or queried cloud task; a match stops the
        /// cloud task and undoes the local row through StopOnVersionTooLowAsync instead of leaving
        /// a Failed row.
        /// </summary>
        private const int ErrorImageVersionTooLow = 60009;
        /// <summary>
        /// This and the next two codes are what LocalizeResultAsync reports for its generic,
        /// ResourceExpired and OverBaseline failure kinds.
        /// </summary>
        private const int ErrorLocalizeFailed = -997;
        private const int ErrorLocalizeResourceExpired = -996;
        private const int ErrorLocalizeOverBaseline = -995;
        /// <summary>
        /// Only checked in ResumePersistedAfterLoginAsync, where an unauthorized status probe
        /// leaves the row untouched for a later resume.
        /// </summary>
        private const int ErrorUnauthorized = 401;
        /// <summary>
        /// Cloud history status values. When adopting an orphaned task, any status other than these
        /// two is treated as still running.
        /// </summary>
        private const int HistoryStatusCompleted = 5;
        private const int HistoryStatusFailed = 6;

        private readonly AiBeautifyPageRepository _repo;
        private readonly AiBeautifyPageMemoryCache _cache;
        private readonly AiCommonGateway _gateway;
        private readonly AiCommonHistoryWaiter _waiter;
        private readonly AiBeautifySubmitConverter _converter;
        private readonly AiBeautifyAssetStore _assets;
        private readonly AiBeautifyResourceLocalizer _localizer;
        private readonly AiCommonTaskSlot _slot;

        /// <summary>
        /// Active-task pointer: the token source, page key, cloud history id, start time and
        /// pre-submit row of the flow that currently holds the slot. Entry points set these
        /// together under _ctsGate and clear them in their finally blocks only if the token source
        /// is still their own.
        /// </summary>
        private CancellationTokenSource? _activeCts;
        private string? _activePlayListUuid;
        private string? _activePageUuid;
        private long? _activeHistoryId;
        private DateTime _activeStartedAtUtc;
        /// <summary>
        /// The row read before Submitting was written. Only SubmitAsync fills it, so cancel cleanup
        /// can restore a previous Ready image; other entry points leave it null, which makes cancel
        /// cleanup delete the row.
        /// </summary>
        private AiBeautifyPageEntity? _activePrevRow;
        /// <summary>
        /// Set by the first RestoreOrDeleteOnCancel call for the active task, so the cancel paths
        /// in SubmitAsync and CancelAsync undo the row only once; reset whenever a new flow takes
        /// the pointer.
        /// </summary>
        private bool _cancelLocalHandled;
        private readonly object _ctsGate = new();

        /// <summary>进度推送事件。</summary>
        public event Action<AiBeautifyTaskProgressEvent>? ProgressChanged;

        /// <summary>构造 AI 美化执行器。</summary>
        public AiBeautifyTaskExecutor(
            AiBeautifyPageRepository repo,
            AiBeautifyPageMemoryCache cache,
            AiCommonGateway gateway,
            AiCommonHistoryWaiter waiter,
            AiBeautifySubmitConverter converter,
            AiBeautifyAssetStore assets,
            AiBeautifyResourceLocalizer localizer,
            AiCommonTaskSlot? slot = null)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
            _waiter = waiter ?? throw new ArgumentNullException(nameof(waiter));
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
            _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));
            // Without an injected slot the shared AiCommonTaskSlot.Instance is used, so this
            // executor competes for that instance with any other code that uses it.
            _slot = slot ?? AiCommonTaskSlot.Instance;
        }

        /// <summary>提交失败时回滚预写的 Submitting 行：
        /// 有上一张稳定 Ready → 还原（含之前的 canRevert）；否则删行回首次绘制。</summary>
        private void RollbackSubmittedRow(string playListUuid, string pageUuid, AiBeautifyPageEntity? prevRow)
        {
            // Only a previous Ready row is worth restoring. A missing, Failed or in-progress
            // previous row falls through to deletion, which drops the Submitting row, its cache
            // entry and its page directory.
            if (prevRow != null && prevRow.BeautifyStatus == BeautifyStatus.Ready)
            {
                // cloudTaskId is null because the cloud never accepted a task on this path, unlike
                // cancel cleanup, which passes the active history id.
                var restored = _repo.RestoreCancelledToReady(
                    playListUuid,
                    pageUuid,
                    cloudTaskId: null,
                    restoreCanRevert: prevRow.CanRevertToOriginal);
                // restored is the affected row count; zero means nothing was updated, so the cache
                // is left alone and only the broadcast goes out.
                if (restored > 0)
                {
                    var row = _repo.Get(playListUuid, pageUuid);
                    if (row != null) { _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row)); }
                }
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit rollback restored prev Ready pl={playListUuid} page={pageUuid} rows={restored}");
                BroadcastStatusFeed(playListUuid, pageUuid, "SubmitRollbackPrevReady");
                return;
            }
            DeletePageRowToFirstPaint(playListUuid, pageUuid);
        }

        /// <summary>提交单页的 AI 美化云任务，链路：转 Polotno→提交→步骤 1→等待云任务→下载落图→Ready。
        /// 过程中通过 <see cref="ProgressChanged"/> 推送进度与终态，并通过状态广播通知订阅者。</summary>
        /// <param name="request">提交请求参数。</param>
        /// <param name="cancellationToken">外部取消令牌。</param>
        public async Task SubmitAsync(AiBeautifySubmitRequest request, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Input rejections raise Failed before the slot is taken, so nothing needs releasing
            // and no row is written.
            if (string.IsNullOrWhiteSpace(request.PlayListUuid) || string.IsNullOrWhiteSpace(request.PageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit rejected: empty uuid pl={request.PlayListUuid} page={request.PageUuid}");
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, ErrorUnknown);
                return;
            }
            if (request.Nodes == null || request.Nodes.Count == 0)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit rejected: empty nodes pl={request.PlayListUuid} page={request.PageUuid}");
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, ErrorUnknown);
                return;
            }
            // The slot admits one beautify flow at a time; when it is held, the request fails at
            // once with ErrorTaskSlotBusy instead of queueing.
            if (!_slot.TryAcquire())
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit rejected: slot busy pl={request.PlayListUuid} page={request.PageUuid}");
                Raise(request, 0, AiBeautifyTaskProgressKind.Failed, ErrorTaskSlotBusy);
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit start pl={request.PlayListUuid} page={request.PageUuid} nodes={request.Nodes.Count}");

            // Linked to the caller's token so that both the caller and CancelAsync, which cancels
            // _activeCts, stop the flow. The outer try/finally exists only to dispose it.
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                AiBeautifyPageEntity? prevRow = null;
                // Taking the active pointer replaces whatever flow was recorded before and
                // disposes its token source; that flow's finally then sees a different token
                // source and leaves the pointer alone.
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = request.PlayListUuid;
                    _activePageUuid = request.PageUuid;
                    _activeHistoryId = null;
                    _activePrevRow = null;
                    _cancelLocalHandled = false;
                    _activeStartedAtUtc = DateTime.UtcNow;
                }

                // Tells the catch blocks what to undo: None leaves the database untouched,
                // Submitting rolls back to the previous row, Running marks the row Failed but
                // keeps the history id.
                var wroteRow = WroteRowKind.None;
                try
                {
                    // 记录上一张图（"应用更新"覆盖重做场景）；新建页面则为 null，回滚时删行。
                    prevRow = _repo.Get(request.PlayListUuid, request.PageUuid);
                    // Published under the lock so a concurrent CancelAsync can restore it through
                    // RestoreOrDeleteOnCancel.
                    lock (_ctsGate) { _activePrevRow = prevRow; }

                    // Submitting is written before any network call so the list shows progress at
                    // once; a null canRevert keeps the stored value, or 0 for a new row.
                    UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Submitting, null, null, AiNotifyState.None);
                    wroteRow = WroteRowKind.Submitting;

                    Raise(request, 0, AiBeautifyTaskProgressKind.Running);

                    // 提交前孤儿检测：上一轮失败但留有 taskId 时先查云端状态，
                    // 仍在跑则附着轮询，已成功则直接落图，免重复提交。
                    if (prevRow != null
                        && prevRow.BeautifyStatus == BeautifyStatus.Failed
                        && long.TryParse(prevRow.TaskId, out var orphanHid)
                        && orphanHid > 0)
                    {
                        // Uses the linked token, so a cancel during the probe throws
                        // OperationCanceledException into the catch below with wroteRow already
                        // Submitting.
                        var (orphanRecord, orphanError) = await _gateway.GetHistoryStatusAsync(orphanHid, linked.Token).ConfigureAwait(false);
                        if (orphanError == null && orphanRecord != null)
                        {
                            if (orphanRecord.Status != HistoryStatusCompleted
                                && orphanRecord.Status != HistoryStatusFailed)
                            {
                                // 云端仍在跑或状态未知：附着继续轮询
                                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Adopt orphan: still running hid={orphanHid} pl={request.PlayListUuid} page={request.PageUuid} status={orphanRecord.Status}");
                                // Recording the orphan id lets CancelAsync delete this cloud task
                                // while the adopted wait runs.
                                lock (_ctsGate) { _activeHistoryId = orphanHid; }
                                UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Running, orphanHid.ToString(), null, AiNotifyState.None);
                                wroteRow = WroteRowKind.Running;
                                Raise(request, 1, AiBeautifyTaskProgressKind.Running);
                                await WaitThenLocalizeAndRaiseReadyAsync(
                                    request.PlayListUuid, request.PageUuid, orphanHid, linked.Token).ConfigureAwait(false);
                                return;
                            }
                            // Adoption only happens when the completed record carries result data;
                            // a completed record without it, and a failed record, both fall
                            // through to a fresh submission.
                            if (orphanRecord.Status == HistoryStatusCompleted
                                && !string.IsNullOrWhiteSpace(orphanRecord.ResultData))
                            {
                                // 云端已成功但本地未落图：直接落图完成
                                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Adopt orphan: already success hid={orphanHid} pl={request.PlayListUuid} page={request.PageUuid}");
                                lock (_ctsGate) { _activeHistoryId = orphanHid; }
                                UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Downloading, orphanHid.ToString(), null, AiNotifyState.None);
                                wroteRow = WroteRowKind.Running;
                                // When localizing fails, LocalizeResultAsync has already written a
                                // failure status and raised Failed, so this branch just returns
                                // without Ready.
                                if (await LocalizeResultAsync(request.PlayListUuid, request.PageUuid, orphanRecord, orphanHid, linked.Token).ConfigureAwait(false))
                                {
                                    UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Ready, orphanHid.ToString(), 1, AiNotifyState.WaitingReadAck);
                                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Ready(adopted) pl={request.PlayListUuid} page={request.PageUuid} hid={orphanHid}");
                                    Raise(new AiBeautifyTaskProgressEvent
                                    {
                                        PlayListUuid = request.PlayListUuid,
                                        PageUuid = request.PageUuid,
                                        StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                                        Kind = AiBeautifyTaskProgressKind.Ready,
                                    });
                                }
                                return;
                            }
                            // 云端终态但未成功 / 无结果 → 视为无可用任务，落下去重新提交
                            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Adopt orphan: terminal in cloud hid={orphanHid} status={orphanRecord.Status} resultEmpty={string.IsNullOrWhiteSpace(orphanRecord.ResultData)} → resubmit");
                        }
                        else
                        {
                            // 查询失败：落下去重新提交
                            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Adopt orphan: status query failed hid={orphanHid} err={orphanError?.Code} → resubmit");
                        }
                    }

                    // Conversion uses the linked token. A conversion error or empty JSON rolls the
                    // Submitting row back and reports the converter's code, or ErrorUnknown when
                    // it gave none.
                    var (polotnoJson, convertError) = await _converter.BuildPolotnoJsonAsync(request, linked.Token).ConfigureAwait(false);
                    if (convertError != null || string.IsNullOrWhiteSpace(polotnoJson))
                    {
                        var code = convertError?.Code ?? ErrorUnknown;
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit convert failed pl={request.PlayListUuid} page={request.PageUuid} code={code} detail={convertError?.MessageKey}");
                        RollbackSubmittedRow(request.PlayListUuid, request.PageUuid, prevRow);
                        Raise(request, 0, AiBeautifyTaskProgressKind.Failed, code);
                        return;
                    }
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Submit polotno ready pl={request.PlayListUuid} page={request.PageUuid} bytes={polotnoJson.Length}");

                    var timeZoneId = DateTimeHelper.GetCurrentIanaTimeZoneId();
                    // Submission runs with CancellationToken.None, so a cancel arriving meanwhile
                    // cannot abort a request the cloud may already have accepted; the linked token
                    // is checked after it returns instead.
                    var submitResult = await _gateway.SubmitBeautifyAsync(
                        polotnoJson,
                        timeZoneId,
                        request.StyleId,
                        request.CompositionId,
                        request.Prompt,
                        CancellationToken.None).ConfigureAwait(false);
                    // A result without a Record counts as failure even if IsSuccess is set,
                    // because the history id is needed by every later step.
                    if (!submitResult.IsSuccess || submitResult.Record == null)
                    {
                        var code = submitResult.Error?.Code ?? ErrorUnknown;
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit cloud failed pl={request.PlayListUuid} page={request.PageUuid} code={code}");
                        RollbackSubmittedRow(request.PlayListUuid, request.PageUuid, prevRow);
                        Raise(request, 0, AiBeautifyTaskProgressKind.Failed, code);
                        return;
                    }

                    var historyId = submitResult.Record.Id;
                    // From here on CancelAsync can read the history id and delete the cloud task
                    // itself.
                    lock (_ctsGate) { _activeHistoryId = historyId; }
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit accepted hid={historyId} pl={request.PlayListUuid} page={request.PageUuid}");

                    // A cancel that arrived during submission found no history id, so CancelAsync
                    // could not delete the cloud task; it is deleted here before the row is
                    // restored or removed. A failed deletion is only logged.
                    if (linked.Token.IsCancellationRequested)
                    {
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit accepted but cancelled in-flight pl={request.PlayListUuid} page={request.PageUuid} hid={historyId}");
                        try
                        {
                            await _gateway.DeleteHistoryAsync(historyId, CancellationToken.None).ConfigureAwait(false);
                            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit cancelled-in-flight DeleteHistory ok hid={historyId}");
                        }
                        catch (Exception exDel)
                        {
                            NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Submit cancelled-in-flight DeleteHistory failed hid={historyId}", exDel);
                        }
                        // If CancelAsync already did the local cleanup, _cancelLocalHandled turns
                        // the following RestoreOrDeleteOnCancel into a no-op.
                        Raise(request, 0, AiBeautifyTaskProgressKind.Cancelled);
                        RestoreOrDeleteOnCancel(request.PlayListUuid, request.PageUuid);
                        return;
                    }

                    // Running with the history id persists the task so startup resume and
                    // ResumeByTaskIdAsync can find it later.
                    UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Running, historyId.ToString(), null, AiNotifyState.None);
                    wroteRow = WroteRowKind.Running;

                    // Step 1 marks cloud acceptance; later steps come from the waiter's progress
                    // callback.
                    Raise(request, 1, AiBeautifyTaskProgressKind.Running);
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit raised step=1 hid={historyId}, enter HistoryWait");

                    await WaitThenLocalizeAndRaiseReadyAsync(
                        request.PlayListUuid,
                        request.PageUuid,
                        historyId,
                        linked.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Row cleanup is skipped when nothing was written; otherwise it is shared with
                    // CancelAsync and runs at most once per task.
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Submit cancelled pl={request.PlayListUuid} page={request.PageUuid}");
                    Raise(request, 0, AiBeautifyTaskProgressKind.Cancelled);
                    if (wroteRow != WroteRowKind.None)
                    {
                        RestoreOrDeleteOnCancel(request.PlayListUuid, request.PageUuid);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Submit exception pl={request.PlayListUuid} page={request.PageUuid}", ex);
                    // Any other failure is reported as ErrorUnknown, with cleanup chosen by how
                    // far the row got.
                    Raise(request, 0, AiBeautifyTaskProgressKind.Failed, ErrorUnknown);
                    try
                    {
                        // A Running row is kept as Failed with its history id, which is exactly
                        // the shape the orphan check at the top of SubmitAsync adopts on the next
                        // submit for this page.
                        if (wroteRow == WroteRowKind.Running)
                        {
                            // 行不删：保留失败态与 taskId，供后续提示与按 taskId 处理云任务
                            UpsertStatus(request.PlayListUuid, request.PageUuid, BeautifyStatus.Failed, _activeHistoryId?.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                        }
                        else if (wroteRow == WroteRowKind.Submitting)
                        {
                            // A Submitting row has no cloud task behind it, so it is simply rolled
                            // back.
                            RollbackSubmittedRow(request.PlayListUuid, request.PageUuid, prevRow);
                        }
                    }
                    catch (Exception cleanupEx)
                    {
                        // Cleanup errors are logged and swallowed so the finally still releases
                        // the slot.
                        NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Submit cleanup after exception failed pl={request.PlayListUuid} page={request.PageUuid} wroteRow={wroteRow}", cleanupEx);
                    }
                }
                finally
                {
                    // Reached on every path that got past TryAcquire, including the early returns
                    // from the adoption and cancelled-in-flight branches.
                    _slot.Release();
                    lock (_ctsGate)
                    {
                        // Clears the pointer only if no newer flow has replaced it;
                        // _cancelLocalHandled is left as is and reset by the next flow.
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                            _activePrevRow = null;
                        }
                    }
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Submit finally released slot pl={request.PlayListUuid} page={request.PageUuid}");
                }
            }
            finally
            {
                linked?.Dispose();
            }
        }

        /// <summary>按行内记录的 taskId 恢复单页的等待与落图；Downloading 行先尝试直接用云端结果落图。</summary>
        public async Task<bool> ResumeByTaskIdAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume rejected: empty uuid pl={playListUuid} page={pageUuid}");
                return false;
            }

            var row = _repo.Get(playListUuid, pageUuid);
            // Only rows persisted as Running or Downloading are resumable; any other status, or no
            // row, returns false without touching anything.
            if (row == null || (row.BeautifyStatus != BeautifyStatus.Running && row.BeautifyStatus != BeautifyStatus.Downloading))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume skipped: no running row pl={playListUuid} page={pageUuid} " +
                                                        $"status={row?.BeautifyStatus}");
                return false;
            }

            // A row without a positive numeric TaskId cannot be tied to a cloud task, so it is
            // removed back to first paint; a null TaskId or "0" both take this path.
            if (!long.TryParse(row.TaskId, out var historyId) || historyId <= 0)
            {
                NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】Resume delete: invalid TaskId pl={playListUuid} page={pageUuid} taskId={row.TaskId}");
                DeletePageRowToFirstPaint(playListUuid, pageUuid);
                return false;
            }

            // 占用生成通道，防用户手动重试与启动恢复并发
            if (!_slot.TryAcquire())
            {
                // When the slot is busy with this same page in process, the resume counts as
                // already under way and returns true without raising anything; any other holder
                // makes it fail with ErrorTaskSlotBusy.
                lock (_ctsGate)
                {
                    if (_activeCts != null
                        && string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal)
                        && string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                    {
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume skip: same task still running in-process pl={playListUuid} page={pageUuid} hid={historyId}");
                        return true;
                    }
                }
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume rejected: slot busy pl={playListUuid} page={pageUuid} hid={historyId}");
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = ErrorTaskSlotBusy,
                });
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume start pl={playListUuid} page={pageUuid} hid={historyId} status={row.BeautifyStatus}");

            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                // _activePrevRow stays null for resumes, so a cancel through CancelAsync deletes
                // the row instead of restoring an earlier Ready image.
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = playListUuid;
                    _activePageUuid = pageUuid;
                    _activeHistoryId = historyId;
                    _activePrevRow = null;
                    _cancelLocalHandled = false;
                    _activeStartedAtUtc = DateTime.UtcNow;
                }

                var accepted = false;
                try
                {
                    // Step 1 is raised at once because a row with a history id already stands for
                    // an accepted cloud task.
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 1,
                        Kind = AiBeautifyTaskProgressKind.Running,
                    });

                    // 断电时云端已成功、仅缺落图：直接拉取结果并落图，避免重新轮询
                    if (row.BeautifyStatus == BeautifyStatus.Downloading)
                    {
                        // Returns true both when the result was localized and when a cloud failure
                        // was recorded, so accepted means handled, not succeeded; false falls
                        // through to polling.
                        if (await TryLocalizeFromHistoryStatusAsync(playListUuid, pageUuid, historyId, linked.Token).ConfigureAwait(false))
                        {
                            accepted = true;
                            return true;
                        }
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume Downloading → HistoryWait hid={historyId}");
                    }

                    // The wait writes the row and raises the terminal event for success and
                    // failure alike, so reaching the next line always reports true.
                    await WaitThenLocalizeAndRaiseReadyAsync(
                        playListUuid,
                        pageUuid,
                        historyId,
                        linked.Token).ConfigureAwait(false);
                    accepted = true;
                    return true;
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume cancelled pl={playListUuid} page={pageUuid} hid={historyId}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 0,
                        Kind = AiBeautifyTaskProgressKind.Cancelled,
                    });
                    // A resume cancelled from inside the process deletes the row and page
                    // directory. When the caller's token was cancelled, the row is kept for a later
                    // resume.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        DeletePageRowToFirstPaint(playListUuid, pageUuid);
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Resume exception pl={playListUuid} page={pageUuid} hid={historyId}", ex);
                    // Unexpected errors discard the row and page directory, unlike SubmitAsync,
                    // which keeps a Failed row.
                    DeletePageRowToFirstPaint(playListUuid, pageUuid);
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = 0,
                        Kind = AiBeautifyTaskProgressKind.Failed,
                        ErrorCode = ErrorUnknown,
                    });
                    return false;
                }
                finally
                {
                    // Same release order as SubmitAsync; _activePrevRow is not cleared here
                    // because a resume never sets it.
                    _slot.Release();
                    lock (_ctsGate)
                    {
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                        }
                    }
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Resume finally released slot pl={playListUuid} page={pageUuid} accepted={accepted}");
                }
            }
            finally
            {
                linked?.Dispose();
            }
        }

        /// <summary>登录后恢复持久化的生成中任务：云端已成功的直接落图，其余逐条续接轮询；未授权或查询失败的行保留。</summary>
        public async Task ResumePersistedAfterLoginAsync(CancellationToken cancellationToken = default)
        {
            // Submitting rows are only logged and kept for page-level resume; they are never
            // probed here.
            foreach (var submitting in _repo.ListPersistedSubmittingBeautify())
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume keep Submitting row for page-level resume pl={submitting.PlayListUuid} page={submitting.PageUuid}");
            }

            // Rows are handled one at a time, each awaited before the next, so the single slot is
            // free again for the following row.
            var rows = _repo.ListPersistedRunningBeautify();
            if (rows.Count == 0)
            {
                NLogHelper.LogDebug(LogModuleType.Device, "【AiBeautify】StartupResume: no persisted running rows");
                return;
            }
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: begin rows={rows.Count}");

            foreach (var row in rows)
            {
                // Cancellation ends the whole loop; the catch below rethrows it rather than
                // skipping one row.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (!long.TryParse(row.TaskId, out var historyId) || historyId <= 0)
                    {
                        NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】StartupResume delete: invalid TaskId pl={row.PlayListUuid} page={row.PageUuid} taskId={row.TaskId}");
                        DeletePageRowToFirstPaint(row.PlayListUuid, row.PageUuid);
                        continue;
                    }

                    // Probed before taking the slot, so a row whose cloud task already finished
                    // can be localized without going through the waiter.
                    var (record, error) = await _gateway.GetHistoryStatusAsync(historyId, cancellationToken).ConfigureAwait(false);
                    // Unauthorized and failed probes leave the row as it is, so a later resume can
                    // pick it up.
                    if (error != null && error.Code == ErrorUnauthorized)
                    {
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: unauthorized, keep row pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                        continue;
                    }
                    // An error that still comes with a record is not treated as a failed probe;
                    // the record is used as it is.
                    if (error != null && record == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: probe failed ({error.Code}), keep row pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                        continue;
                    }

                    // Completed with result data: localize directly under the slot instead of
                    // going through ResumeByTaskIdAsync.
                    if (record != null && record.Status == HistoryStatusCompleted && !string.IsNullOrWhiteSpace(record.ResultData))
                    {
                        // A busy slot skips this row for the current pass; it is not retried
                        // within the loop.
                        if (!_slot.TryAcquire())
                        {
                            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: slot busy, keep row pl={row.PlayListUuid} page={row.PageUuid}");
                            continue;
                        }

                        try
                        {
                            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: cloud success, localizing pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                            lock (_ctsGate)
                            {
                                _activeCts?.Dispose();
                                _activeCts = linked;
                                _activePlayListUuid = row.PlayListUuid;
                                _activePageUuid = row.PageUuid;
                                _activeHistoryId = historyId;
                                _activePrevRow = null;
                                _cancelLocalHandled = false;
                                _activeStartedAtUtc = DateTime.UtcNow;
                            }

                            UpsertStatus(row.PlayListUuid, row.PageUuid, BeautifyStatus.Downloading, historyId.ToString(), null, AiNotifyState.None);
                            // On localize failure the status and Failed event were already handled
                            // inside LocalizeResultAsync; either way the row is done and continue
                            // moves on.
                            if (await LocalizeResultAsync(row.PlayListUuid, row.PageUuid, record, historyId, linked.Token).ConfigureAwait(false))
                            {
                                UpsertStatus(row.PlayListUuid, row.PageUuid, BeautifyStatus.Ready, historyId.ToString(), 1, AiNotifyState.WaitingReadAck);
                                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: Ready(adopted) pl={row.PlayListUuid} page={row.PageUuid} hid={historyId}");
                                Raise(new AiBeautifyTaskProgressEvent
                                {
                                    PlayListUuid = row.PlayListUuid,
                                    PageUuid = row.PageUuid,
                                    StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                                    Kind = AiBeautifyTaskProgressKind.Ready,
                                });
                            }
                            continue;
                        }
                        finally
                        {
                            // Runs on continue as well. It clears and disposes the pointer only
                            // when it is empty or still names this history id, then releases the
                            // slot taken above.
                            CancellationTokenSource? toDispose = null;
                            lock (_ctsGate)
                            {
                                if (_activeCts == null || _activeHistoryId == historyId)
                                {
                                    toDispose = _activeCts;
                                    _activeCts = null;
                                    _activePlayListUuid = null;
                                    _activePageUuid = null;
                                    _activeHistoryId = null;
                                }
                            }
                            toDispose?.Dispose();
                            _slot.Release();
                        }
                    }

                    // Any other probe result, such as a record still running or already failed,
                    // goes through ResumeByTaskIdAsync, which re-reads the row and takes the slot
                    // on its own.
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume: resuming pl={row.PlayListUuid} page={row.PageUuid} hid={historyId} cloudStatus={record?.Status}");
                    await ResumeByTaskIdAsync(row.PlayListUuid, row.PageUuid, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】StartupResume cancelled pl={row.PlayListUuid} page={row.PageUuid}");
                    throw;
                }
                catch (System.Data.DataException exDb)
                {
                    // Database and store errors skip just this row; any other exception type is
                    // not caught here and ends the loop.
                    NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】StartupResume row db-failed pl={row.PlayListUuid} page={row.PageUuid}: {exDb.Message}");
                }
                catch (InvalidOperationException exStore)
                {
                    NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】StartupResume row store-failed pl={row.PlayListUuid} page={row.PageUuid}: {exStore.Message}");
                }
            }

            NLogHelper.LogInfo(LogModuleType.Device, "【AiBeautify】StartupResume: end");
        }

        /// <summary>等待云任务完成后本地化结果并广播 Ready；失败则落失败态并广播 Failed。</summary>
        private async Task WaitThenLocalizeAndRaiseReadyAsync(
            string playListUuid,
            string pageUuid,
            long historyId,
            CancellationToken cancellationToken)
        {
            // Each step the waiter reports becomes a Running event, with step 1 used when the
            // waiter gives no index.
            var wait = await _waiter.WaitAsync(
                historyId,
                progress =>
                {
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】SSE step hid={historyId} step={progress.StepIndex} title={progress.Title} subtitle={progress.Subtitle}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = progress.StepIndex ?? 1,
                        Title = progress.Title,
                        Subtitle = progress.Subtitle,
                        Kind = AiBeautifyTaskProgressKind.Running,
                    });
                },
                cancellationToken).ConfigureAwait(false);

            // Success needs both IsSuccess and a record, because localizing reads the record's
            // result data.
            if (wait.IsSuccess && wait.Record != null)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Wait success hid={historyId}, start localize");
                var localizeOk = await LocalizeResultAsync(
                    playListUuid,
                    pageUuid,
                    wait.Record,
                    historyId,
                    cancellationToken).ConfigureAwait(false);
                if (localizeOk)
                {
                    // Ready sets canRevert to 1 and WaitingReadAck; UpsertStatus also clears and
                    // releases any old page image md5.
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Ready, historyId.ToString(), 1, AiNotifyState.WaitingReadAck);
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Ready pl={playListUuid} page={pageUuid} hid={historyId}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                        Kind = AiBeautifyTaskProgressKind.Ready,
                    });
                }
                return;
            }

            // Failure code precedence: the wait error's code, then the record's ErrorCode, then
            // ErrorUnknown. With no wait error and a record whose ErrorCode equals
            // ErrorImageVersionTooLow, the version-too-low branch below is taken.
            var failCode = wait.Error?.Code ?? wait.Record?.ErrorCode ?? ErrorUnknown;
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Wait failed hid={historyId} code={failCode} pl={playListUuid} page={pageUuid}");
            // Version too low stops the cloud task and undoes the local row as a cancel would; any
            // other code keeps a Failed row with the history id.
            if (failCode == ErrorImageVersionTooLow)
            {
                await StopOnVersionTooLowAsync(playListUuid, pageUuid, historyId).ConfigureAwait(false);
            }
            else
            {
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Failed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
            }
            // Failed is raised on both branches with the same code.
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                StepIndex = 0,
                Kind = AiBeautifyTaskProgressKind.Failed,
                ErrorCode = failCode,
            });
        }

        /// <summary>查询云端历史：已失败则落失败态并广播；已完成且有结果则直接落图。返回是否已处理。</summary>
        private async Task<bool> TryLocalizeFromHistoryStatusAsync(
            string playListUuid,
            string pageUuid,
            long historyId,
            CancellationToken cancellationToken)
        {
            // Returns false when the caller should keep going, meaning no record or not yet
            // completed with data, and true once this method has written a terminal outcome.
            var (record, error) = await _gateway.GetHistoryStatusAsync(historyId, cancellationToken).ConfigureAwait(false);
            // A missing record, even with an error, only means fall back; the error code is logged
            // and nothing is written.
            if (record == null)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume GetHistory miss hid={historyId} code={error?.Code}");
                return false;
            }
            // 云端已失败：直接落失败态 + 广播，不再空等轮询直到超时
            if (record.Status == HistoryStatusFailed)
            {
                // Here the record's ErrorCode wins over the gateway error, the reverse of the
                // order used after waiting.
                var failCode = record.ErrorCode ?? error?.Code ?? ErrorUnknown;
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume history Failed hid={historyId} code={failCode}");
                if (failCode == ErrorImageVersionTooLow)
                {
                    await StopOnVersionTooLowAsync(playListUuid, pageUuid, historyId).ConfigureAwait(false);
                }
                else
                {
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Failed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                }
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = failCode,
                });
                return true;
            }
            if (record.Status != HistoryStatusCompleted || string.IsNullOrWhiteSpace(record.ResultData))
            {
                return false;
            }
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Resume history already success → Localize hid={historyId}");
            var ok = await LocalizeResultAsync(playListUuid, pageUuid, record, historyId, cancellationToken).ConfigureAwait(false);
            if (ok)
            {
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Ready, historyId.ToString(), 1, AiNotifyState.WaitingReadAck);
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = AiCommonStepProgress.ApplyStepIndex(4, 4),
                    Kind = AiBeautifyTaskProgressKind.Ready,
                });
            }
            // True even if localizing failed, since LocalizeResultAsync already wrote
            // LocalizeFailed, Expired or Failed and raised the event.
            return true;
        }

        /// <summary>删行、清缓存并删除页面目录，通知列表项回到首次绘制。</summary>
        private void DeletePageRowToFirstPaint(string playListUuid, string pageUuid)
        {
            // Row, cache entry and page directory are removed in that order, then subscribers are
            // told to redraw; no progress event is raised here.
            _repo.Delete(playListUuid, pageUuid);
            _cache.Remove(playListUuid, pageUuid);
            _assets.DeletePageDir(playListUuid, pageUuid);
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Deleted page row to first-paint pl={playListUuid} page={pageUuid}");
            BroadcastStatusFeed(playListUuid, pageUuid, "DeleteRowToFirstPaint");
        }

        /// <summary>60009 版本过低：删除云端历史以停止任务，再按取消流程还原或删行。</summary>
        private async Task StopOnVersionTooLowAsync(string playListUuid, string pageUuid, long historyId)
        {
            NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】60009 版本过低，停止云任务 hid={historyId} pl={playListUuid} page={pageUuid}");
            try
            {
                // CancellationToken.None, so the cloud deletion is attempted even when the flow's
                // own token is cancelled; its failure is logged and local cleanup still follows.
                await _gateway.DeleteHistoryAsync(historyId, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】60009 DeleteHistory failed hid={historyId}", ex);
            }
            // Goes through the cancel cleanup, so nothing is written when that cleanup already ran
            // for this task or the active pointer names another page; the caller still raises
            // Failed.
            RestoreOrDeleteOnCancel(playListUuid, pageUuid);
        }

        /// <summary>取消时的本端清理：prevRow 为 Ready → 还原同一行（含取消前的 canRevert）；否则删行回首次绘制。
        /// 每个任务只处理一次，且活动任务已切换到其他页面时跳过。</summary>
        private void RestoreOrDeleteOnCancel(string playListUuid, string pageUuid)
        {
            AiBeautifyPageEntity? prevRow;
            long? hid;
            lock (_ctsGate)
            {
                // The once-only flag and the page check are both read under the lock, and the flag
                // is set before leaving it, so two concurrent cancel paths cannot both act.
                if (_cancelLocalHandled)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel local cleanup already handled, skip pl={playListUuid} page={pageUuid}");
                    return;
                }
                // When the active pointer was cleared or moved to another page, for example after
                // the task's finally already ran, this call does nothing.
                if (!string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal)
                    || !string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel cleanup skipped: active pointer moved on pl={playListUuid} page={pageUuid} activePl={_activePlayListUuid} activePage={_activePageUuid}");
                    return;
                }
                _cancelLocalHandled = true;
                // prevRow is taken and cleared in one step, so only this cleanup consumes it.
                prevRow = _activePrevRow;
                _activePrevRow = null;
                hid = _activeHistoryId;
            }
            if (prevRow != null && prevRow.BeautifyStatus == BeautifyStatus.Ready)
            {
                // Unlike submit rollback, the active history id is passed as cloudTaskId.
                var restored = _repo.RestoreCancelledToReady(
                    playListUuid,
                    pageUuid,
                    cloudTaskId: hid?.ToString(),
                    restoreCanRevert: prevRow.CanRevertToOriginal);
                if (restored > 0)
                {
                    // 同步内存缓存以对齐 DB 行字段
                    var row = _repo.Get(playListUuid, pageUuid);
                    if (row != null)
                    {
                        _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
                    }
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel restored prev Ready row (conditional, md5 kept from db) pl={playListUuid} page={pageUuid} hid={hid} canRevert={prevRow.CanRevertToOriginal} rows={restored}");
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel restore no-op (row gone/changed) pl={playListUuid} page={pageUuid} hid={hid}");
                }
                // Broadcast even when no row changed, so subscribers re-read the current row.
                BroadcastStatusFeed(playListUuid, pageUuid, "CancelRestorePrevReady");
                return;
            }
            DeletePageRowToFirstPaint(playListUuid, pageUuid);
        }

        /// <summary>写入结果 JSON、下载字体 / 图层并提交页面目录；失败时落失败态并广播，不删行。</summary>
        private async Task<bool> LocalizeResultAsync(
            string playListUuid,
            string pageUuid,
            AiCommonHistoryRecord record,
            long historyId,
            CancellationToken cancellationToken)
        {
            // Each failure below writes the row with FailedWaitingReadAck, raises Failed and
            // returns false; the row is never deleted here. Exceptions thrown by the localizer
            // itself are not caught and reach the caller.
            var resultJson = record.ResultData;
            if (string.IsNullOrWhiteSpace(resultJson))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Localize fail: empty resultData hid={historyId}");
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                return false;
            }

            try
            {
                // result.json is written before parsing, so the raw result is on disk even when
                // parsing then fails.
                _assets.WriteResultJson(playListUuid, pageUuid, resultJson);
                NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Wrote result.json hid={historyId} bytes={resultJson.Length}");
            }
            catch (Exception exWrite)
            {
                NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】WriteResultJson failed hid={historyId}", exWrite);
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                return false;
            }

            var payload = AiBeautifyResultDataParser.TryParse(resultJson);
            if (payload == null)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Localize fail: parse resultData hid={historyId}");
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                return false;
            }
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Localize start hid={historyId} fonts={payload.Fonts.Count} layers={payload.Layers.Count}");

            // notify is null here, so the stored AiNotifyState is kept while downloading.
            UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Downloading, historyId.ToString(), null, null);
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                Kind = AiBeautifyTaskProgressKind.Downloading,
                DownloadPercent = 0,
            });

            // Progress<int> posts each report through the SynchronizationContext captured here, or
            // the thread pool when there is none, so these Downloading events arrive
            // asynchronously relative to the localizer's reports.
            var progress = new Progress<int>(pct =>
            {
                NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Localize progress hid={historyId} pct={pct}");
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    Kind = AiBeautifyTaskProgressKind.Downloading,
                    DownloadPercent = pct,
                });
            });

            var local = await _localizer.LocalizeAsync(playListUuid, pageUuid, payload, progress, cancellationToken)
                .ConfigureAwait(false);
            if (!local.Success)
            {
                // Fail kind mapping: ResourceExpired gives Expired with
                // ErrorLocalizeResourceExpired, OverBaseline gives Failed with
                // ErrorLocalizeOverBaseline, anything else gives LocalizeFailed with
                // ErrorLocalizeFailed.
                var baseline = local.FailKind == AiBeautifyLocalizeFailKind.ResourceExpired ? BeautifyStatus.Expired
                    : local.FailKind == AiBeautifyLocalizeFailKind.OverBaseline ? BeautifyStatus.Failed
                    : BeautifyStatus.LocalizeFailed;
                var errorCode = baseline == BeautifyStatus.Failed
                    ? ErrorLocalizeOverBaseline
                    : baseline == BeautifyStatus.Expired
                        ? ErrorLocalizeResourceExpired
                        : ErrorLocalizeFailed;
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Localize fail hid={historyId} kind={local.FailKind} status={baseline} code={errorCode}");
                // OverBaseline stores an empty TaskId, which fails long.TryParse, so a later
                // SubmitAsync will not adopt this task and submits afresh; the other kinds keep
                // the history id for retry.
                UpsertStatus(
                    playListUuid,
                    pageUuid,
                    baseline,
                    local.FailKind == AiBeautifyLocalizeFailKind.OverBaseline ? string.Empty : historyId.ToString(),
                    null,
                    AiNotifyState.FailedWaitingReadAck);
                RaiseLocalizeFailed(playListUuid, pageUuid, errorCode);
                return false;
            }

            // 将临时目录提交为正式页面目录
            try
            {
                // Only after the commit succeeds does the method return true; the caller then
                // writes Ready.
                if (!_assets.CommitTempPageDir(playListUuid, pageUuid))
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】CommitTempPageDir returned false hid={historyId}");
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                    RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                    return false;
                }
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】CommitTempPageDir ok hid={historyId} pl={playListUuid} page={pageUuid}");
            }
            catch (Exception exCommit)
            {
                NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】CommitTempPageDir exception hid={historyId}", exCommit);
                UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                return false;
            }

            return true;
        }

        /// <summary>发出本地化失败的终态事件。</summary>
        private void RaiseLocalizeFailed(string playListUuid, string pageUuid, int errorCode)
        {
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                Kind = AiBeautifyTaskProgressKind.Failed,
                ErrorCode = errorCode,
            });
        }

        /// <summary>用户手动重试落图：从云端历史取回已完成的结果并落图，无需重新提交。</summary>
        public async Task<bool> RetryLocalizeAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(playListUuid) || string.IsNullOrWhiteSpace(pageUuid))
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize rejected: empty uuid pl={playListUuid} page={pageUuid}");
                return false;
            }

            var row = _repo.Get(playListUuid, pageUuid);
            // Only LocalizeFailed rows are retried; they keep their history id, so the result can
            // be fetched again without resubmitting.
            if (row == null || row.BeautifyStatus != BeautifyStatus.LocalizeFailed)
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize skipped: status={row?.BeautifyStatus} pl={playListUuid} page={pageUuid}");
                return false;
            }
            if (!long.TryParse(row.TaskId, out var historyId) || historyId <= 0)
            {
                NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】RetryLocalize delete: invalid TaskId pl={playListUuid} page={pageUuid}");
                DeletePageRowToFirstPaint(playListUuid, pageUuid);
                return false;
            }

            if (!_slot.TryAcquire())
            {
                NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize rejected: slot busy pl={playListUuid} page={pageUuid}");
                Raise(new AiBeautifyTaskProgressEvent
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    StepIndex = 0,
                    Kind = AiBeautifyTaskProgressKind.Failed,
                    ErrorCode = ErrorTaskSlotBusy,
                });
                return false;
            }

            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize start pl={playListUuid} page={pageUuid} hid={historyId}");

            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            try
            {
                lock (_ctsGate)
                {
                    _activeCts?.Dispose();
                    _activeCts = linked;
                    _activePlayListUuid = playListUuid;
                    _activePageUuid = pageUuid;
                    _activeHistoryId = historyId;
                    _activePrevRow = null;
                    _cancelLocalHandled = false;
                    _activeStartedAtUtc = DateTime.UtcNow;
                }

                var accepted = false;
                try
                {
                    // 进入 Downloading 阶段展示下载进度
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.Downloading, historyId.ToString(), null);
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        Kind = AiBeautifyTaskProgressKind.Downloading,
                        DownloadPercent = 0,
                    });

                    // True covers a localized result and a cloud-reported failure alike; false
                    // means no completed result was available, and the row goes back to
                    // LocalizeFailed.
                    if (await TryLocalizeFromHistoryStatusAsync(playListUuid, pageUuid, historyId, linked.Token).ConfigureAwait(false))
                    {
                        accepted = true;
                        return true;
                    }

                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize GetHistory miss ResultData hid={historyId}");
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                    RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                    return false;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation only raises Cancelled here; the row keeps whatever the last
                    // write or CancelAsync's cleanup left, and a row left as Downloading is one
                    // ResumeByTaskIdAsync accepts.
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】RetryLocalize cancelled pl={playListUuid} page={pageUuid}");
                    Raise(new AiBeautifyTaskProgressEvent
                    {
                        PlayListUuid = playListUuid,
                        PageUuid = pageUuid,
                        Kind = AiBeautifyTaskProgressKind.Cancelled,
                    });
                    return false;
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】RetryLocalize exception pl={playListUuid} page={pageUuid}", ex);
                    UpsertStatus(playListUuid, pageUuid, BeautifyStatus.LocalizeFailed, historyId.ToString(), null, AiNotifyState.FailedWaitingReadAck);
                    RaiseLocalizeFailed(playListUuid, pageUuid, ErrorLocalizeFailed);
                    return false;
                }
                finally
                {
                    _slot.Release();
                    lock (_ctsGate)
                    {
                        if (ReferenceEquals(_activeCts, linked))
                        {
                            _activeCts = null;
                            _activePlayListUuid = null;
                            _activePageUuid = null;
                            _activeHistoryId = null;
                        }
                    }
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】RetryLocalize finally pl={playListUuid} page={pageUuid} accepted={accepted}");
                }
            }
            finally
            {
                linked?.Dispose();
            }
        }

        /// <summary>取消进行中的生成：取消本端令牌、删除云端历史，再按 prevRow 还原或删行，最后广播 Cancelled。</summary>
        public async Task CancelAsync(string playListUuid, string pageUuid, CancellationToken cancellationToken = default)
        {
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel start pl={playListUuid} page={pageUuid}");
            CancellationTokenSource? cts = null;
            long? historyId = null;
            // The token source and history id are taken only when the active pointer names this
            // page; for any other page both stay null, the cleanup below is skipped, and only the
            // Cancelled event goes out.
            lock (_ctsGate)
            {
                if (string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal)
                    && string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                {
                    cts = _activeCts;
                    historyId = _activeHistoryId;
                }
            }

            try
            {
                // Cancelled outside the lock; the running flow may already have disposed its token
                // source, which surfaces as ObjectDisposedException and is only logged.
                cts?.Cancel();
            }
            catch (ObjectDisposedException exDisposed)
            {
                NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Cancel CTS disposed pl={playListUuid} page={pageUuid}: {exDisposed.Message}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Cancel CTS failed pl={playListUuid} page={pageUuid}", ex);
            }

            // No history id means submission had not returned yet; SubmitAsync then deletes the
            // cloud task itself after seeing the cancelled token.
            if (historyId.HasValue)
            {
                var hid = historyId.Value;
                try
                {
                    // This deletion uses the caller's token, so it can itself be cancelled; that
                    // is logged and local cleanup still runs.
                    await _gateway.DeleteHistoryAsync(hid, cancellationToken).ConfigureAwait(false);
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Cancel DeleteHistory ok hid={hid}");
                }
                catch (OperationCanceledException)
                {
                    NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Cancel DeleteHistory canceled hid={hid}");
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】Cancel DeleteHistory failed hid={hid}", ex);
                }
            }

            // Races with the cancelled flow's own catch block: whichever reaches
            // RestoreOrDeleteOnCancel first does the work, and if the flow's finally already
            // cleared the pointer this call does nothing.
            RestoreOrDeleteOnCancel(playListUuid, pageUuid);
            NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Cancel done pl={playListUuid} page={pageUuid} hid={historyId}");
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid,
                StepIndex = 0,
                Kind = AiBeautifyTaskProgressKind.Cancelled,
            });
        }

        /// <summary>更新 DB 状态与缓存；
        /// 进入 Ready 时，若该卡另有旧图（PageImageMd5）则清空并在无引用时释放旧图。</summary>
        private void UpsertStatus(
            string playListUuid,
            string pageUuid,
            BeautifyStatus status,
            string? taskId,
            int? canRevert,
            AiNotifyState? notify = default)
        {
            // Read-modify-write of the row: status and TaskId are always overwritten, so a null
            // taskId clears it; a null canRevert keeps the stored value, or 0 for a new row; a
            // null notify keeps the stored notify state.
            var existing = _repo.Get(playListUuid, pageUuid);
            var row = existing ?? new AiBeautifyPageEntity
            {
                PlayListUuid = playListUuid,
                PageUuid = pageUuid
            };
            row.BeautifyStatus = status;
            row.TaskId = taskId;
            if (canRevert != null)
            {
                row.CanRevertToOriginal = canRevert.Value;
            }
            else if (existing == null)
            {
                row.CanRevertToOriginal = 0;
            }

            string? oldMd5 = null;
            // Entering Ready drops the page's previous image md5, trimmed and lower-cased so the
            // count below matches however it was stored.
            if (status == BeautifyStatus.Ready && !string.IsNullOrWhiteSpace(row.PageImageMd5))
            {
                oldMd5 = row.PageImageMd5!.Trim().ToLowerInvariant();
                row.PageImageMd5 = null;
            }

            if (notify.HasValue)
            {
                row.AiNotifyState = notify.Value;
            }

            // Saved before the md5 count, so this page no longer references the old image; the
            // cache is then refreshed from the same entity.
            _repo.Upsert(row);
            _cache.Put(AiBeautifyPageMemoryCache.FromEntity(row));
            NLogHelper.LogDebug(LogModuleType.Device, $"【AiBeautify】Upsert status={status} pl={playListUuid} page={pageUuid} taskId={taskId} canRevert={row.CanRevertToOriginal} notify={row.AiNotifyState}");

            if (oldMd5 != null)
            {
                try
                {
                    // For example, if one other page still uses the old md5, CountByPageImageMd5
                    // returns 1 and that count is passed on to ReleasePageImageIfOrphan.
                    var oldLeft = _repo.CountByPageImageMd5(oldMd5);
                    _assets.ReleasePageImageIfOrphan(oldMd5, oldLeft);
                    NLogHelper.LogInfo(LogModuleType.Device, $"【AiBeautify】Ready cleared stale PageImageMd5 md5={oldMd5} remaining={oldLeft} pl={playListUuid} page={pageUuid}");
                }
                catch (IOException exLocked)
                {
                    // 旧图被占用：跳过，不影响 Ready
                    NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】Ready 旧图释放被占用跳过 md5={oldMd5} pl={playListUuid} page={pageUuid}: {exLocked.Message}");
                }
                catch (Exception exDel)
                {
                    // Release errors never undo the Ready write that already happened; they are
                    // only logged.
                    NLogHelper.LogWarn(LogModuleType.Device, $"【AiBeautify】Ready 旧图释放 failed md5={oldMd5} pl={playListUuid} page={pageUuid}: {exDel.Message}");
                }
            }

            // The reason carries the new status so broadcast failures can be traced in the log.
            BroadcastStatusFeed(playListUuid, pageUuid, $"Upsert:{status}");
        }

        /// <summary>广播行状态变更。</summary>
        private void BroadcastStatusFeed(string playListUuid, string pageUuid, string reason)
        {
            try
            {
                // The feed is a static hook that may be unset, in which case nothing is sent;
                // exceptions are logged so the status already written stays in place.
                AiBeautifyServices.AiStatusFeed?.OnBeautifyRowChanged(playListUuid, pageUuid);
            }
            catch (Exception ex)
            {
                // 广播失败不影响状态写入
                NLogHelper.LogError(LogModuleType.Device, $"【AiBeautify】StatusFeed broadcast failed ({reason}) pl={playListUuid} page={pageUuid}", ex);
            }
        }

        /// <summary>构造并推送进度事件的简化辅助。</summary>
        private void Raise(AiBeautifySubmitRequest request, int stepIndex, AiBeautifyTaskProgressKind kind, int? errorCode = null)
        {
            Raise(new AiBeautifyTaskProgressEvent
            {
                PlayListUuid = request.PlayListUuid,
                PageUuid = request.PageUuid,
                StepIndex = stepIndex,
                Kind = kind,
                ErrorCode = errorCode,
            });
        }

        /// <summary>当前进程内是否已有该（playListUuid, pageUuid）的生成任务在跑（含恢复轮询）。</summary>
        public bool IsRunningInProcess(string playListUuid, string pageUuid)
        {
            lock (_ctsGate)
            {
                // True only between an entry point taking the pointer and its finally clearing it;
                // ids are compared ordinally and must match exactly.
                return _activeCts != null
                       && string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal)
                       && string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Gives the UTC time at which the active flow for this page took the pointer; false with a
        /// default value when no flow for that page is active.
        /// </summary>
        public bool TryGetActiveStartedAtUtc(string playListUuid, string pageUuid, out DateTime startedAtUtc)
        {
            lock (_ctsGate)
            {
                if (_activeCts != null
                    && string.Equals(_activePlayListUuid, playListUuid, StringComparison.Ordinal)
                    && string.Equals(_activePageUuid, pageUuid, StringComparison.Ordinal))
                {
                    startedAtUtc = _activeStartedAtUtc;
                    return true;
                }
            }

            startedAtUtc = default;
            return false;
        }

        /// <summary>对外推送单页进度事件，终态事件带订阅者数日志。</summary>
        private void Raise(AiBeautifyTaskProgressEvent ev)
        {
            // The handler list is read once, so the subscriber count logged and the handlers
            // invoked are the same set.
            var subs = ProgressChanged;
            if (ev.Kind is AiBeautifyTaskProgressKind.Ready or AiBeautifyTaskProgressKind.Failed or AiBeautifyTaskProgressKind.Cancelled)
            {
                var subCount = subs?.GetInvocationList().Length ?? 0;
                var msg = $"【AiBeautify】Raise terminal kind={ev.Kind} subscribers={subCount} pl={ev.PlayListUuid} page={ev.PageUuid} code={ev.ErrorCode}";
                if (subCount == 0)
                {
                    // 无订阅者：终态事件会丢失
                    NLogHelper.LogWarn(LogModuleType.Device, msg);
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Device, msg);
                }
            }
            // Handlers run synchronously on the calling thread; an exception thrown by one
            // propagates into the calling flow.
            subs?.Invoke(ev);
        }

        /// <summary>
        /// The furthest row state SubmitAsync has written, which decides its cleanup on failure.
        /// </summary>
        private enum WroteRowKind
        {
            None,
            Submitting,
            Running
        }
    }
}
