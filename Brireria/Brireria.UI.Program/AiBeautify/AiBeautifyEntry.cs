/*
 * Runs AI beautify jobs for the host's current page and shows their progress on a shared overlay.
 * Fresh submits, retries, re-beautify and resumed submits all take the `_running` gate. Each one
 * builds nodes from the scene or from the page layers, subscribes `OnTaskProgress` on the task
 * service and submits. Progress events pass through `ObserveTaskProgressAsync` and
 * `HandleTaskProgressAsync` into `ApplyTaskProgressToUi` on the UI thread, which records a
 * snapshot per page, and a Ready event reaches the `onReady` callback once per armed task. When
 * the host changes page, `SyncOverlayToHostPage` checks in-process task state first and the cached
 * page row second, and then adopts a task, resumes a persisted one, shows a failed panel or hides
 * the overlay. `Dispose` unsubscribes, releases the list lock and cancels the lifetime token that
 * pending callbacks check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Threading;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiCommon.Error;
using Brireria.Core.Program.Model.Data;
using Brireria.Base.Log;
using Brireria.UI.Program.AiCommon;

namespace Brireria.UI.Program.AiBeautify
{
    /// <summary>AI 美化壳子入口（Program 侧 thin），只负责宿主标准入口流程。</summary>
    public sealed class AiBeautifyEntry : IDisposable
    {
        /// <summary>
        /// Returns the scene to scan and build nodes from. The pipeline calls it again after
        /// deleting unsupported widgets, so the nodes never include removed widgets.
        /// </summary>
        private readonly Func<SceneData?> _getScene;
        /// <summary>
        /// Gives the host's current page identity and canvas size, or null when no page is open.
        /// `IsHostShowingPage` compares event pages against this value to decide whether the
        /// overlay may be drawn.
        /// </summary>
        private readonly Func<(string PlayListUuid, string PageUuid, int CanvasWidth, int CanvasHeight)?> _getContext;
        /// <summary>
        /// This delegate and the next three are passed straight to
        /// `AiBeautifyMediaFilter.ApplyDeletes` when the user agrees to remove unsupported or
        /// overflow media.
        /// </summary>
        private readonly Action<string> _deleteWidgetById;
        private readonly Action _deleteEmptyContainers;
        private readonly Action _saveData;
        private readonly Action _refreshCapsule;
        private readonly Action _ensureOverlayMounted;
        /// <summary>
        /// Overlay view model shared with the host. Its `Mode` also serves as a busy signal:
        /// re-beautify and failed-panel preemption both refuse while it is Running or Downloading.
        /// </summary>
        private readonly AiCommonOverlayViewModel _overlay;
        private readonly Action<bool> _setOverlayBusy;
        private readonly Action _hideOverlay;
        /// <summary>
        /// Claims the beautify overlay for this entry. If the host passes nothing, the constructor
        /// defaults it to always succeed.
        /// </summary>
        private readonly Func<bool> _tryBeginBeautifyOverlay;
        /// <summary>
        /// Takes the overlay from its current holder. If the host passes nothing, the default never
        /// succeeds, so a failed claim cannot be overridden.
        /// </summary>
        private readonly Func<bool> _preemptBeautifyOverlay;
        private readonly Action _hideOverlayVisual;
        private readonly Action _onBeforeSubmit;
        /// <summary>
        /// Optional handler for the result of a Ready event. When it is null, Ready only hides the
        /// overlay, and cancelling skips the canvas restore.
        /// </summary>
        private readonly Func<AiBeautifyTaskProgressEvent, CancellationToken, Task>? _onReady;
        /// <summary>
        /// Token given to the Ready callback, resume and retry-download calls. `Dispose` cancels
        /// it, and the `catch` filters use `IsCancellationRequested` to tell a lifecycle cancel
        /// apart from a real failure.
        /// </summary>
        private readonly CancellationTokenSource _lifetimeCancellation = new();
        /// <summary>
        /// Lock for the attached page pair, `_readyDelivered` and the disposed check-and-set in
        /// `Dispose`.
        /// </summary>
        private readonly object _progressGate = new();

        /// <summary>原子标志：提交流水线是否在跑（互斥守卫，防重入）。</summary>
        private int _running;
        /// <summary>
        /// Values stored in `_running` through `Interlocked`. 0 means the gate is free and 1 means
        /// a pipeline holds it.
        /// </summary>
        private const int NotRunning = 0;
        private const int Running = 1;

        /// <summary>独立于 <see cref="_running"/> 的续接飞行锁。</summary>
        private int _resumeInFlight;
        /// <summary>
        /// Values for `_resumeInFlight`. This gate is shared by the persisted-resume observer and
        /// the download retry, and it never blocks or is blocked by `_running`.
        /// </summary>
        private const int ResumeIdle = 0;
        private const int ResumeInFlight = 1;
        /// <summary>
        /// Scans the scene for unsupported media and overflow images, and applies the matching
        /// deletes.
        /// </summary>
        private readonly AiBeautifyMediaFilter _mediaFilter = new();
        private readonly AiCommonErrorPresenter _errorPresenter = new();
        private readonly AiCommonLoginRound _loginRound = new();
        /// <summary>
        /// Last progress per (playlist, page): kind, step index, subtitle and download percent.
        /// `ShowOrResumeOverlayFromSnapshot` uses it to redraw the overlay after the user leaves
        /// the page and returns. Entries are removed on terminal events and on a fresh submit, and
        /// `Dispose` clears them all.
        /// </summary>
        private readonly Dictionary<(string PlayListUuid, string PageUuid), (AiBeautifyTaskProgressKind Kind, int StepIndex, string? Subtitle, double DownloadPercent)> _progressSnapshots = new();
        /// <summary>
        /// The page this entry treats as its current task. Cancel, revert, the session lock and the
        /// default snapshot key all use it. Each submit, resume or adopt path sets it, and so does
        /// the failed-row display.
        /// </summary>
        private string? _activePlayListUuid;
        private string? _activePageUuid;
        /// <summary>
        /// The page whose in-process task this entry adopted a progress subscription for. While it
        /// is non-null, `IsBusy` reports true and the pipeline's `finally` keeps the subscription.
        /// It is cleared on a terminal event for that page, or when a resume observer ends without
        /// an in-process task.
        /// </summary>
        private string? _attachedPlayListUuid;
        private string? _attachedPageUuid;

        /// <summary>Ready 回调单次交付标志；<see cref="ArmReadyDelivery"/> 时重置。</summary>
        private bool _readyDelivered;
        /// <summary>
        /// Set once by `Dispose` under `_progressGate`. The asynchronous paths check it before
        /// touching the overlay after an await.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// The ten host delegates and the overlay are required and throw `ArgumentNullException`
        /// when null. The last five parameters are optional and get defaults below.
        /// </summary>
        public AiBeautifyEntry(
            Func<SceneData?> getScene,
            Func<(string, string, int, int)?> getContext,
            Action<string> deleteWidgetById,
            Action deleteEmptyContainers,
            Action saveData,
            Action refreshCapsule,
            Action ensureOverlayMounted,
            AiCommonOverlayViewModel overlay,
            Action<bool> setOverlayBusy,
            Action hideOverlay,
            Func<AiBeautifyTaskProgressEvent, CancellationToken, Task>? onReady = null,
            Func<bool>? tryBeginBeautifyOverlay = null,
            Action? hideOverlayVisual = null,
            Action? onBeforeSubmit = null,
            Func<bool>? preemptBeautifyOverlay = null)
        {
            // Null checks run in parameter order, so the first null argument is the one reported.
            _getScene = getScene ?? throw new ArgumentNullException(nameof(getScene));
            _getContext = getContext ?? throw new ArgumentNullException(nameof(getContext));
            _deleteWidgetById = deleteWidgetById ?? throw new ArgumentNullException(nameof(deleteWidgetById));
            _deleteEmptyContainers = deleteEmptyContainers ?? throw new ArgumentNullException(nameof(deleteEmptyContainers));
            _saveData = saveData ?? throw new ArgumentNullException(nameof(saveData));
            _refreshCapsule = refreshCapsule ?? throw new ArgumentNullException(nameof(refreshCapsule));
            _ensureOverlayMounted = ensureOverlayMounted ?? throw new ArgumentNullException(nameof(ensureOverlayMounted));
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            _setOverlayBusy = setOverlayBusy ?? throw new ArgumentNullException(nameof(setOverlayBusy));
            _hideOverlay = hideOverlay ?? throw new ArgumentNullException(nameof(hideOverlay));
            // `onReady` is stored as given, null included. Callers test it before invoking it.
            _onReady = onReady;
            // Defaults: the overlay claim always succeeds, preemption never does, and hiding the
            // visual and the pre-submit hook do nothing.
            _tryBeginBeautifyOverlay = tryBeginBeautifyOverlay ?? (() => true);
            _preemptBeautifyOverlay = preemptBeautifyOverlay ?? (() => false);
            _hideOverlayVisual = hideOverlayVisual ?? (() => { });
            _onBeforeSubmit = onBeforeSubmit ?? (() => { });
        }

        /// <summary>
        /// Exposed so the host shares the same presenter for prompts and confirmation dialogs.
        /// </summary>
        public AiCommonErrorPresenter ErrorPresenter => _errorPresenter;

        /// <summary>本方案发起的一次提交；已订阅进度。</summary>
        public async Task RunAsync()
        {
            // Only this entry point checks for disposal. `RetryAsync` goes through here as well,
            // so a retry after `Dispose` also throws. `ConfigureAwait(true)` keeps the
            // continuation on the caller's UI context for the dialogs that follow.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // 美化按钮入口：先扫媒体类型，禁止且本次源头无图溢出 → 确认框删壳内对应控件；始终继续美化。
            // 续接不走本方法（见 ResumeSubmittingPipelineAsync → RunSubmitPipelineCoreAsync(skipUnsupportedConfirm:true)）。
            await RunSubmitPipelineCoreAsync(skipUnsupportedConfirm: false).ConfigureAwait(true);
        }

        /// <summary>启动续接：宿主当前即「发起后被重进」的页，直接在 Overlay 续接提交流水线（<see cref="BeautifyStatus.Submitting"/>）。
        /// 与 <see cref="RunAsync"/>/<see cref="SyncOverlayToHostPage"/> 共享 <see cref="_running"/> 互斥。</summary>
        private async Task ResumeSubmittingPipelineAsync(string playListUuid, string pageUuid)
        {
            // Takes the same `_running` gate as the fresh and re-beautify paths. While any of them
            // runs, the resume is dropped and only logged, and no prompt is shown.
            if (Interlocked.CompareExchange(ref _running, Running, NotRunning) != NotRunning)
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume submitting skipped: pipeline busy pl={playListUuid} page={pageUuid}");
                return;
            }
            try
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume submitting pipeline begin pl={playListUuid} page={pageUuid}");
                // The resume is started without being awaited from `Sync`, so the host may already
                // have moved on. The context is read again, and the resume aborts before touching
                // the overlay unless the host is still on the same playlist and page.
                var ctx = _getContext();
                if (ctx is null || ctx.Value.PlayListUuid != playListUuid || ctx.Value.PageUuid != pageUuid)
                {
                    NLogHelper.LogWarn(LogModuleType.Program, $"【AiBeautify】Resume submitting aborted: host moved pl={playListUuid} page={pageUuid}");
                    return;
                }
                // The active pointer is set before the overlay is shown, because the session lock
                // and the snapshot key read it.
                _activePlayListUuid = playListUuid;
                _activePageUuid = pageUuid;
                // Re-arms one-time Ready delivery, wires the overlay commands and shows a fresh
                // Running overlay before the pipeline runs, so the user sees progress while nodes
                // are built.
                ArmReadyDelivery();
                WireOverlayCommands(AiBeautifyServices.Task);
                ShowRunningOverlayFresh();
                // Skips the media confirmation because it already happened at the first submit.
                // `gateAlreadyHeld` keeps the core from trying to take `_running` again (which
                // would fail) and from releasing it. A false result means an early exit (login,
                // context, service or empty nodes), so the overlay and this playlist's lock are
                // dropped.
                if (!await RunSubmitPipelineCoreAsync(skipUnsupportedConfirm: true, gateAlreadyHeld: true).ConfigureAwait(true))
                {
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume submitting pipeline early-exit, hide overlay pl={playListUuid} page={pageUuid}");
                    HideOverlayAndClearSessionLock(playListUuid);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, $"【AiBeautify】Resume submitting pipeline failed pl={playListUuid} page={pageUuid}", ex);
                // 续接抛错不代表服务端持有任务 → 不留 Overlay。
                HideOverlayAndClearSessionLock(playListUuid);
            }
            finally
            {
                // Releases the gate taken at the top of this method, on success, early return or
                // exception alike.
                Interlocked.Exchange(ref _running, NotRunning);
            }
        }

        /// <summary>提交流水线内核：取场景/媒体扫描/确认/取上下文/取服务/展示覆盖层/组装请求/订阅进度/Submit。
        /// <paramref name="gateAlreadyHeld"/> 续接路径已持 <see cref="_running"/>，finally 不释放该闸门。</summary>
        private async Task<bool> RunSubmitPipelineCoreAsync(bool skipUnsupportedConfirm, bool gateAlreadyHeld = false)
        {
            // 全局唯一任务：本壳子正忙时拒收。
            if (!gateAlreadyHeld && Interlocked.CompareExchange(ref _running, Running, NotRunning) != NotRunning)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry skipped: already running");
                // Shows the shared "previous task still running" prompt.
                // `RetryLocalizeFromFailedAsync` shows the same business code when its own gate is
                // busy.
                PresentWaitPreviousTask();
                return false;
            }
            try
            {
                // The scan result drives both the confirmation dialog and the delete set used
                // below.
                var scene = _getScene();
                var scan = _mediaFilter.Scan(scene);
                // The user is asked only on the button path, and only when the scan found
                // unsupported media or overflow images. A clean scene goes straight to the login
                // check.
                if (!skipUnsupportedConfirm && (scan.HasUnsupported || scan.HasOverflowImages))
                {
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"【AiBeautify】Entry unsupported media count={scan.UnsupportedWidgetIds.Count} overflowImages count={scan.OverflowImageWidgetIds.Count}");
                    // Waits on the dialog. If the user cancels, the run is abandoned before login,
                    // the overlay and the submit, and nothing is deleted.
                    if (!await ConfirmDeleteUnsupportedAsync().ConfigureAwait(true))
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry user cancelled unsupported delete");
                        return false;
                    }
                    // Deletes first, then refreshes the capsule, then re-reads the scene, so the
                    // nodes built below see the scene after deletion. These deletions stay in
                    // place even if a later step, such as login, stops the run.
                    _mediaFilter.ApplyDeletes(scene, scan, _deleteWidgetById, _deleteEmptyContainers, _saveData);
                    _refreshCapsule();
                    scene = _getScene();
                }
                // Login is checked after the media step. When this fails the method returns false,
                // and on the button path no overlay has been shown yet, so there is nothing to
                // hide.
                if (!_loginRound.EnsureLoggedInOrPrompt())
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry stopped: login required");
                    return false;
                }
                var ctx = _getContext();
                if (ctx is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry stopped: no page context");
                    return false;
                }
                // The task service is a static lookup that can be null. In that case the run stops
                // quietly with no prompt.
                var svc = AiBeautifyServices.Task;
                if (svc is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry: Task service null");
                    return false;
                }
                // The active pointer must be set before `ArmReadyDelivery`, the snapshot reset and
                // `ShowRunningOverlayFresh`, because the lock, the snapshot key and the status-dot
                // notice all read it.
                _activePlayListUuid = ctx.Value.PlayListUuid;
                _activePageUuid = ctx.Value.PageUuid;
                ArmReadyDelivery();
                // Runs the host's pre-submit hook before the overlay appears.
                _onBeforeSubmit();
                // Called with no arguments, this clears only the snapshot for the active page just
                // set, so a snapshot left by an earlier run on this page cannot be redrawn.
                ClearProgressSnapshot();
                WireOverlayCommands(svc);
                ShowRunningOverlayFresh();
                // Nodes are built after the overlay is up. With zero nodes, the unknown-error code
                // is shown, the same code the rebeautify failure path uses. The overlay and list
                // lock are then dropped before any submit.
                var nodes = AiBeautifyPolotnoNodeBuilder.BuildNodes(scene);
                if (nodes.Count == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry stopped: empty nodes");
                    _errorPresenter.PresentBusinessCode(AiCommonError.UnknownCode);
                    HideOverlayAndClearSessionLock();
                    return false;
                }
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"【AiBeautify】Entry submit pl={ctx.Value.PlayListUuid} page={ctx.Value.PageUuid} nodes={nodes.Count}");
                // Removing the handler before adding it leaves exactly one subscription, even if
                // an earlier run, an adoption or a resume left one attached.
                svc.ProgressChanged -= OnTaskProgress;
                svc.ProgressChanged += OnTaskProgress;
                // Each canvas size is clamped to at least 1: a context width of 0 becomes 1, and
                // 1920 stays 1920. The fresh path always sends the style `"auto"` with no
                // composition or prompt.
                var request = new AiBeautifySubmitRequest
                {
                    PlayListUuid = ctx.Value.PlayListUuid,
                    PageUuid = ctx.Value.PageUuid,
                    CanvasWidth = Math.Max(1, ctx.Value.CanvasWidth),
                    CanvasHeight = Math.Max(1, ctx.Value.CanvasHeight),
                    Nodes = nodes,
                    StyleId = "auto",
                };
                // There is no `catch` here, so submit failures reach the caller, for example the
                // retry command's handler. The `finally` below still runs.
                await svc.SubmitAsync(request).ConfigureAwait(true);
                return true;
            }
            finally
            {
                // Keeps `OnTaskProgress` subscribed only when an attached page is recorded and its
                // task still runs in process. Otherwise it unsubscribes, and this entry gets no
                // further events until an adopt or resume path subscribes again.
                var svcFinally = AiBeautifyServices.Task;
                if (svcFinally is not null)
                {
                    string? fp;
                    string? fpPage;
                    // The attached pair is copied under the lock so both values come from the same
                    // moment.
                    lock (_progressGate)
                    {
                        fp = _attachedPlayListUuid;
                        fpPage = _attachedPageUuid;
                    }
                    if (fp is not null && fpPage is not null
                        && svcFinally.IsRunningInProcess(fp, fpPage))
                    {
                        NLogHelper.LogInfo(LogModuleType.Program,
                            $"【AiBeautify】Pipeline finally keeps adopted subscription pl={fp} page={fpPage}");
                    }
                    else
                    {
                        svcFinally.ProgressChanged -= OnTaskProgress;
                    }
                }
                // The gate is released only when this call took it; the resume caller releases its
                // own.
                if (!gateAlreadyHeld)
                {
                    Interlocked.Exchange(ref _running, NotRunning);
                }
            }
        }

        /// <summary>重新美化入口：弹小窗取风格/构图/提示词，再按当前页图层提交。</summary>
        public async Task RunRebeautifyAsync()
        {
            // Shares the `_running` gate with the fresh and resume paths, and shows the same busy
            // prompt when the gate is taken.
            if (Interlocked.CompareExchange(ref _running, Running, NotRunning) != NotRunning)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify skipped: already running");
                PresentWaitPreviousTask();
                return;
            }
            try
            {
                var ctx = _getContext();
                if (ctx is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify stopped: no page context");
                    return;
                }
                // Even with the gate free, an overlay in Running or Downloading mode, such as an
                // adopted or resumed task, blocks re-beautify. No prompt is shown.
                if (_overlay.Mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Rebeautify skipped: overlay busy mode={_overlay.Mode}");
                    return;
                }

                // The dialog's view model is filled before the window opens. Style and composition
                // lists come from the style query when one is available.
                var vm = new AiRebeautifyViewModel();
                var styleQuery = AiBeautifyServices.StyleQuery;
                if (styleQuery is not null)
                {
                    // Only styles and compositions are used; the third element of the result is
                    // discarded.
                    var (styles, compositions, _) = await styleQuery.GetAsync().ConfigureAwait(true);
                    // Each option is marked with image URL type `"Https"` so the dialog loads its
                    // icon from that URL.
                    vm.ApplyStyleQueryResult(
                        styles.Select(s => new AiBeautifyOptionItem
                        {
                            Id = s.Id,
                            Name = s.DisplayName,
                            IconUrl = s.IconUrl,
                            ImageUrlType = "Https",
                        }).ToList(),
                        compositions.Select(c => new AiBeautifyOptionItem
                        {
                            Id = c.Id,
                            Name = c.DisplayName,
                            IconUrl = c.IconUrl,
                            ImageUrlType = "Https",
                        }).ToList());
                }
                else
                {
                    // Without a style query both lists are empty, and the dialog can offer only
                    // the automatic choice.
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify StyleQuery null; auto only");
                    vm.ApplyStyleQueryResult(
                        Array.Empty<AiBeautifyOptionItem>(),
                        Array.Empty<AiBeautifyOptionItem>());
                }

                // The window is owned by the main window when the application has one; otherwise
                // `Owner` is null.
                var win = new AiRebeautifyWindow
                {
                    DataContext = vm,
                    Owner = System.Windows.Application.Current?.MainWindow,
                };
                // `ShowDialog` returns `bool?`. Both false and null count as cancel, and nothing
                // has been shown or locked at this point.
                if (win.ShowDialog() != true)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify cancelled by user");
                    return;
                }
                // The selection is read before login, so the chosen values survive even if the
                // login prompt is shown.
                var (styleId, compositionId, prompt) = vm.GetSubmitSelection();
                if (!_loginRound.EnsureLoggedInOrPrompt())
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify stopped: login required");
                    return;
                }

                // Both services must exist before the overlay is shown. If either is missing, the
                // method returns with no prompt.
                var pageQuery = AiBeautifyServices.PageQuery;
                if (pageQuery is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify PageQuery null");
                    return;
                }
                var task = AiBeautifyServices.Task;
                if (task is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify Task service null");
                    return;
                }
                var playListUuid = ctx.Value.PlayListUuid;
                var pageUuid = ctx.Value.PageUuid;
                // The active pointer is set before the hook, the snapshot reset and the overlay,
                // for the same reason as on the fresh path.
                _activePlayListUuid = playListUuid;
                _activePageUuid = pageUuid;
                // 原页保留快照：RevertToOriginal 还原它。
                _onBeforeSubmit();
                ArmReadyDelivery();
                ClearProgressSnapshot();
                WireOverlayCommands(task);
                ShowRunningOverlayFresh();
                // Layer loading runs on the thread pool while the Running overlay is already
                // visible. `ConfigureAwait(true)` brings the empty-nodes check and the submit back
                // to the UI context.
                var nodes = await Task
                    .Run(() => pageQuery.LoadSubmitNodesFromLayers(playListUuid, pageUuid))
                    .ConfigureAwait(true);
                // With no nodes, the unknown-error code is shown and the overlay and list lock are
                // dropped before any submit.
                if (nodes.Count == 0)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Rebeautify stopped: empty layers/nodes");
                    _errorPresenter.PresentBusinessCode(AiCommonError.UnknownCode);
                    HideOverlayAndClearSessionLock();
                    return;
                }
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"【AiBeautify】Rebeautify submit pl={playListUuid} page={pageUuid} nodes={nodes.Count} style={styleId} composition={compositionId}");
                // Same unsubscribe-then-subscribe pattern as the fresh path, so exactly one
                // handler is attached.
                task.ProgressChanged -= OnTaskProgress;
                task.ProgressChanged += OnTaskProgress;
                // Unlike the fresh path, the request carries the user's style, composition and
                // prompt.
                var request = new AiBeautifySubmitRequest
                {
                    PlayListUuid = playListUuid,
                    PageUuid = pageUuid,
                    CanvasWidth = Math.Max(1, ctx.Value.CanvasWidth),
                    CanvasHeight = Math.Max(1, ctx.Value.CanvasHeight),
                    Nodes = nodes,
                    StyleId = styleId,
                    CompositionId = compositionId,
                    Prompt = prompt,
                };
                // Any exception from here or earlier in the `try` is caught below.
                await task.SubmitAsync(request).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Unlike `RunAsync`, every failure is handled here. The user sees the
                // unknown-error code, the overlay and lock are dropped and the capsule is
                // refreshed.
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】Rebeautify failed", ex);
                _errorPresenter.PresentBusinessCode(AiCommonError.UnknownCode);
                HideOverlayAndClearSessionLock();
                _refreshCapsule();
            }
            finally
            {
                // Always unsubscribes, whatever is attached. This differs from the pipeline core,
                // which keeps an adopted subscription.
                var svcFinally = AiBeautifyServices.Task;
                if (svcFinally is not null)
                {
                    svcFinally.ProgressChanged -= OnTaskProgress;
                }
                Interlocked.Exchange(ref _running, NotRunning);
            }
        }

        /// <summary>重试入口：重新走提交流水线。</summary>
        public Task RetryAsync() => RunAsync();

        /// <summary>当前是否有执行中/待完成的一键美化任务（本进程 <see cref="_running"/> 或已挂接任务）。</summary>
        public bool IsBusy
        {
            // The entry counts as busy while either gate is held or an attached page is recorded.
            // The two volatile reads are made first, and the lock is taken only for the attached
            // check.
            get
            {
                // `Volatile.Read` sees the latest value written through `Interlocked`, without
                // taking the lock.
                if (Volatile.Read(ref _running) == Running || Volatile.Read(ref _resumeInFlight) == ResumeInFlight)
                {
                    return true;
                }
                lock (_progressGate)
                {
                    return _attachedPlayListUuid is not null;
                }
            }
        }

        /// <summary>
        /// Entry point for the host's page switches. It does nothing after `Dispose` and runs the
        /// sync on the UI thread, posting to it when called from elsewhere.
        /// </summary>
        public void SyncOverlayToHostPage(string hostPlayListUuid, string hostPageUuid)
        {
            if (_disposed)
            {
                return;
            }
            if (UiDispatcherProvider.IsOnUiThread())
            {
                SyncOverlayToHostPageCore(hostPlayListUuid, hostPageUuid);
            }
            else
            {
                UiDispatcherProvider.Post(() => SyncOverlayToHostPageCore(hostPlayListUuid, hostPageUuid));
            }
        }

        /// <summary>明确取消在建任务（→ 服务包 CancelAsync）。成功后摘盖板、回普通视图。</summary>
        public async Task CancelActiveAsync()
        {
            // The active pair is captured first, so the cancel and the restore target that page
            // even if the pointer later moves.
            var svc = AiBeautifyServices.Task;
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            // With no service or no active page, the overlay and lock are simply dropped and no
            // server call is made.
            if (svc is null || string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry CancelActive: no active task");
                HideOverlayAndClearSessionLock();
                return;
            }
            NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Entry CancelActive pl={pl} page={page}");
            // Exceptions from the service cancel are not caught here. They reach the caller, such
            // as the overlay's cancel confirmation.
            await svc.CancelAsync(pl, page).ConfigureAwait(true);
            // 取消 ≠ 还原原画布：按落库态分流恢复（Ready→结果画布；其余不动）。
            await RestoreCanvasForCancelledPageAsync(pl, page).ConfigureAwait(true);
            // Runs after the restore callback has finished, so the overlay stays up while the
            // result canvas is activated again.
            HideOverlayAndClearSessionLock();
            _refreshCapsule();
        }

        /// <summary>取消后按落库态恢复画布：仅 <see cref="BeautifyStatus.Ready"/>（已有结果行）才重走结果画布激活；
        /// 其余状态跳过。</summary>
        private async Task RestoreCanvasForCancelledPageAsync(string pl, string page)
        {
            // The restore needs a live entry and an `onReady` handler; without either it returns
            // quietly.
            if (_disposed || _onReady is null)
            {
                return;
            }
            // Restoring while the host shows another page would change the wrong canvas, so this
            // case is skipped.
            if (!IsHostShowingPage(pl, page))
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Cancel 恢复画布跳过：宿主不在被取消页");
                return;
            }
            var query = AiBeautifyServices.PageQuery;
            AiBeautifyPageDto? dto = null;
            // This only reads the cache. A cache miss, a missing query or any status other than
            // Ready skips the restore. For example, a cached Submitting row is left alone.
            if (query is null || !query.TryPeekCached(pl, page, out dto) || dto?.BeautifyStatus != BeautifyStatus.Ready)
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Cancel 恢复画布跳过：页态非 Ready（重新美化取消恢复行才回切）status={dto?.BeautifyStatus}");
                return;
            }
            NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Cancel 恢复画布：页态 Ready，重走结果画布激活 pl={pl} page={page}");
            try
            {
                // Sends a Ready event holding only the kind and page identity straight to
                // `onReady`. This does not pass through `HandleTaskProgressAsync`, so
                // `_readyDelivered` is neither checked nor set.
                await _onReady(
                    new AiBeautifyTaskProgressEvent
                    {
                        Kind = AiBeautifyTaskProgressKind.Ready,
                        PlayListUuid = pl,
                        PageUuid = page,
                    },
                    _lifetimeCancellation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                // The cancellation is swallowed only when the entry's lifetime token caused it.
                // Any other exception is logged and the cancel flow still continues.
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Cancel 恢复画布回调被生命周期取消");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】Cancel 恢复画布回调失败", ex);
            }
        }

        /// <summary>确认后恢复原始画布：回退结果 + 摘 Overlay + 刷新芯片。</summary>
        public void RevertToOriginalActive()
        {
            // The active pair is captured before the dialog, so the confirm action reverts the
            // page that was active when the command ran.
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            // With no active page there is nothing to revert, so only the overlay and lock are
            // dropped.
            if (string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                HideOverlayAndClearSessionLock();
                return;
            }
            // The revert runs only if the user confirms. `PageCommand` is read with `?.`, so when
            // it is null the revert is skipped but the overlay is still hidden and the capsule
            // refreshed.
            _errorPresenter.ConfirmRevert(() =>
            {
                AiBeautifyServices.PageCommand?.RevertToOriginal(pl, page);
                HideOverlayAndClearSessionLock();
                _refreshCapsule();
            });
        }

        /// <summary>
        /// Decision order: blank host ids, then an in-process task, then the cached row. Only an
        /// in-process task or a non-Ready row reaches `ApplyHostPageDto` or the snapshot redraw.
        /// </summary>
        private void SyncOverlayToHostPageCore(string? hostPlayListUuid, string? hostPageUuid)
        {
            if (_disposed)
            {
                return;
            }
            // Blank host ids mean there is no page to sync. The overlay's visual is hidden only
            // while a task is busy, and when idle it is left as it is.
            if (string.IsNullOrWhiteSpace(hostPlayListUuid) || string.IsNullOrWhiteSpace(hostPageUuid))
            {
                // 无在建上下文：摘 Overlay 但保留 _attached/_running 不丢任务守卫。
                if (IsBusy)
                {
                    _hideOverlayVisual();
                }
                return;
            }
            // 任务状态的全局唯一真相：本进程内存（同进程共用单例）。
            var inProcess = AiBeautifyServices.Task;
            // An in-process task wins over any cached row, so the cache is not consulted before
            // the shared code below.
            if (inProcess is not null && inProcess.IsRunningInProcess(hostPlayListUuid, hostPageUuid))
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"【AiBeautify】Sync in-process page pl={hostPlayListUuid} page={hostPageUuid}");
            }
            else
            {
                // Without a page query, the current overlay and state are left untouched.
                var query = AiBeautifyServices.PageQuery;
                if (query is null)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Sync PageQuery not ready, keep state pl={hostPlayListUuid} page={hostPageUuid}");
                    return;
                }
                // 宿主刚切来时缓存可能尚未就绪：先摘盖板，后台预取后再 resync。
                if (!query.TryPeekCached(hostPlayListUuid, hostPageUuid, out var peekedDto))
                {
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"【AiBeautify】Sync cache miss, hide+prefetch+resync pl={hostPlayListUuid} page={hostPageUuid}");
                    _hideOverlayVisual();
                    // The prefetch is started without awaiting it. When it finishes it posts this
                    // same method back to the UI thread, where the cache lookup normally hits.
                    _ = ObservePrefetchAndResyncAsync(hostPlayListUuid, hostPageUuid);
                    return;
                }
                // A missing row or a Ready row needs no status panel on this page, so only the
                // visual is hidden and the capsule refreshed.
                if (peekedDto is null || peekedDto.BeautifyStatus == BeautifyStatus.Ready)
                {
                    // 无行或已 Ready：本页无需状态盖板。
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"【AiBeautify】切页摘 Overlay 可视 host={hostPlayListUuid}/{hostPageUuid} " +
                        $"status={peekedDto?.BeautifyStatus.ToString() ?? "no-row"}");
                    _hideOverlayVisual();
                    _refreshCapsule();
                    return;
                }
            }
            // Reached for an in-process task, or for a cached non-Ready row. The second peek gives
            // the row to `ApplyHostPageDto`. On a miss, which is only possible on the in-process
            // branch, the overlay is drawn from the snapshot and a prefetch then re-runs this
            // sync.
            var pageQuery = AiBeautifyServices.PageQuery;
            if (pageQuery is null)
            {
                ShowOrResumeOverlayFromSnapshot(hostPlayListUuid, hostPageUuid);
                return;
            }
            if (!pageQuery.TryPeekCached(hostPlayListUuid, hostPageUuid, out var dto))
            {
                ShowOrResumeOverlayFromSnapshot(hostPlayListUuid, hostPageUuid);
                _ = ObservePrefetchAndResyncAsync(hostPlayListUuid, hostPageUuid);
                return;
            }
            // `dto` may be null here when the cache holds a "no row" entry for a page with an
            // in-process task.
            ApplyHostPageDto(dto, hostPlayListUuid, hostPageUuid);
        }

        /// <summary>按宿主进入页的美化快照恢复 Overlay。</summary>
        private void ApplyHostPageDto(AiBeautifyPageDto? dto, string hostPlayListUuid, string hostPageUuid)
        {
            // An in-process task takes priority over whatever the persisted row says.
            var svc = AiBeautifyServices.Task;
            if (svc is not null && svc.IsRunningInProcess(hostPlayListUuid, hostPageUuid))
            {
                // _attached 已挂接且同页：只复位盖板，订阅复用。
                if (IsSamePage(hostPlayListUuid, hostPageUuid, _attachedPlayListUuid, _attachedPageUuid))
                {
                    // The page is already attached to this entry, so only the overlay is redrawn
                    // and the existing subscription is reused.
                    NLogHelper.LogDebug(LogModuleType.Program, $"【AiBeautify】Sync in-process resume dto={dto?.BeautifyStatus.ToString() ?? "null"} pl={hostPlayListUuid} page={hostPageUuid}");
                    ShowOrResumeOverlayFromSnapshot(hostPlayListUuid, hostPageUuid);
                    return;
                }
                // Adoption path: a task running in this process for this page that this entry has
                // not attached to yet, for example one submitted before a page switch.
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Sync adopt in-process task dto={dto?.BeautifyStatus.ToString() ?? "null"} pl={hostPlayListUuid} page={hostPageUuid}");
                // Each adoption re-arms one-time Ready delivery, so this task's Ready can reach
                // the callback even if an earlier task already delivered.
                ArmReadyDelivery();
                // 挂接即记提交快照（不等首条进度事件）。
                RememberProgress(AiBeautifyTaskProgressKind.Submitting, stepIndex: 1, subtitle: null, downloadPercent: 0,
                    snapshotPlayListUuid: hostPlayListUuid, snapshotPageUuid: hostPageUuid);
                WireOverlayCommands(svc);
                // The active and attached pairs are set together under the lock, so `IsBusy` and
                // the resume cleanup never see one without the other.
                lock (_progressGate)
                {
                    _activePlayListUuid = hostPlayListUuid;
                    _activePageUuid = hostPageUuid;
                    _attachedPlayListUuid = hostPlayListUuid;
                    _attachedPageUuid = hostPageUuid;
                }
                // 挂接不经 SubmitAsync，须自行订阅 ProgressChanged；-= 先于 += 防重复。
                svc.ProgressChanged -= OnTaskProgress;
                svc.ProgressChanged += OnTaskProgress;
                ShowOrResumeOverlayFromSnapshot(hostPlayListUuid, hostPageUuid);
                return;
            }
            // No in-process task and no row means nothing to show.
            if (dto is null)
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"【AiBeautify】Sync 无行 pl={hostPlayListUuid} page={hostPageUuid}");
                return;
            }
            switch (dto.BeautifyStatus)
            {
                // A Submitting row with no in-process task is re-submitted. The resume is not
                // awaited here; it takes `_running` itself and skips if the gate is busy.
                case BeautifyStatus.Submitting:
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Sync Submitting row, resume pipeline pl={hostPlayListUuid} page={hostPageUuid}");
                    _ = ResumeSubmittingPipelineAsync(hostPlayListUuid, hostPageUuid);
                    break;
                // A Running or Downloading row can be resumed only through its task id. Without
                // one, the page is reverted to its original, and `PageCommand` being null makes
                // that a no-op.
                case BeautifyStatus.NotTerminal:
                case BeautifyStatus.Downloading:
                    if (!string.IsNullOrWhiteSpace(dto.TaskId))
                    {
                        StartResumeFromPersisted(hostPlayListUuid, hostPageUuid, dto);
                    }
                    else
                    {
                        NLogHelper.LogWarn(LogModuleType.Program,
                            $"【AiBeautify】Sync Running row without TaskId, delete to first-paint pl={hostPlayListUuid} page={hostPageUuid}");
                        AiBeautifyServices.PageCommand?.RevertToOriginal(hostPlayListUuid, hostPageUuid);
                    }
                    break;
                // Failed panels appear only when nothing is busy, so a task running elsewhere
                // keeps its overlay. The active pointer moves to the host page first because the
                // panel, revert and retry commands target it.
                case BeautifyStatus.CancelledDownload:
                    if (!IsBusy)
                    {
                        _activePlayListUuid = hostPlayListUuid;
                        _activePageUuid = hostPageUuid;
                        ShowFailedDownloadOverlay();
                        _refreshCapsule();
                        MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    }
                    break;
                // Failed and Cancelled rows both get the beautify-failed panel, whose primary
                // action runs the full retry.
                case BeautifyStatus.Failed:
                case BeautifyStatus.Cancelled:
                    if (!IsBusy)
                    {
                        _activePlayListUuid = hostPlayListUuid;
                        _activePageUuid = hostPageUuid;
                        ShowFailedOverlay();
                        _refreshCapsule();
                        MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    }
                    break;
                // Ready and any other status reach this branch, but only Ready marks the page as
                // viewed.
                default:
                    // Ready：切到该页即标记已读。
                    if (dto.BeautifyStatus == BeautifyStatus.Ready)
                    {
                        MarkAiPageViewed(hostPlayListUuid, hostPageUuid);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs the mark in the background through `TaskAsyncHelper`. A null status feed makes it a
        /// no-op.
        /// </summary>
        private static void MarkAiPageViewed(string playListUuid, string pageUuid)
        {
            TaskAsyncHelper.RunAsync(() =>
                AiBeautifyServices.AiStatusFeed?.MarkAiPageViewed(playListUuid, pageUuid));
        }

        /// <summary>续接落库态：wire 命令 + 计时锚点 + 展示档位 + 订阅 + ObserveResume。</summary>
        private void StartResumeFromPersisted(string playListUuid, string pageUuid, AiBeautifyPageDto dto)
        {
            // Takes the resume gate; the observer's `finally` releases it. A second resume while
            // one is in flight is logged and dropped.
            if (Interlocked.CompareExchange(ref _resumeInFlight, 1, ResumeIdle) != ResumeIdle)
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume skipped: already in flight pl={playListUuid} page={pageUuid}");
                return;
            }
            var svc = AiBeautifyServices.Task;
            if (svc is null)
            {
                // 必须释放 _resumeInFlight：否则该锁永久占死，此后每次续接都被「already in flight」拦掉。
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Resume skipped: Task service null");
                return;
            }
            NLogHelper.LogInfo(LogModuleType.Program,
                $"【AiBeautify】Resume from persisted pl={playListUuid} page={pageUuid} " +
                $"status={dto.BeautifyStatus} taskId={dto.TaskId}");
            // The active pointer is set before the snapshot is seeded, because the four-argument
            // `RememberProgress` overload keys on it.
            _activePlayListUuid = playListUuid;
            _activePageUuid = pageUuid;
            ArmReadyDelivery();
            // The persisted status picks the snapshot kind. A Downloading row resumes as a
            // download at 0 percent with the downloading subtitle, and any other row as Submitting
            // at step 1.
            if (dto.BeautifyStatus == BeautifyStatus.Downloading)
            {
                // 落回下载阶段：进度块从下载子态续接。
                RememberProgress(
                    AiBeautifyTaskProgressKind.Downloading, stepIndex: 1,
                    subtitle: ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading"),
                    downloadPercent: 0);
            }
            else
            {
                RememberProgress(AiBeautifyTaskProgressKind.Submitting, stepIndex: 1, subtitle: null, downloadPercent: 0);
            }
            WireOverlayCommands(svc);
            // 按落库 created_time 的 UTC 戳重挂计时锚点。
            if (dto.CreatedTime != default)
            {
                // `default(DateTime)` means no anchor was stored, so the current anchor stays.
                // `ToUniversalTime` treats a value of kind Unspecified as local time.
                _overlay.SetElapsedAnchorUtc(dto.CreatedTime.ToUniversalTime(), ticking: true);
            }
            // If the in-process service has a registered start time,
            // `ShowOrResumeOverlayFromSnapshot` may re-pin the anchor set above.
            ShowOrResumeOverlayFromSnapshot(playListUuid, pageUuid);
            svc.ProgressChanged -= OnTaskProgress;
            svc.ProgressChanged += OnTaskProgress;
            // The observer is not awaited. It owns the release of `_resumeInFlight` and the final
            // subscription decision.
            _ = ObserveResumeAsync(svc, playListUuid, pageUuid);
        }

        private async Task ObserveResumeAsync(
            IAiBeautifyTaskService task,
            string playListUuid,
            string pageUuid)
        {
            try
            {
                // A false result means the service declined the resume, so the overlay and lock
                // are dropped unless the entry is already disposed.
                var resumed = await task.ResumeByTaskIdAsync(playListUuid, pageUuid, _lifetimeCancellation.Token).ConfigureAwait(true);
                if (!resumed)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume returned false pl={playListUuid} page={pageUuid}");
                    if (!_disposed)
                    {
                        HideOverlayAndClearSessionLock();
                        _refreshCapsule();
                    }
                }
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                // This catch only takes a cancellation caused by disposal; the overlay is left as
                // is because the entry is going away.
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Resume cancelled by lifecycle pl={playListUuid} page={pageUuid}");
            }
            catch (Exception ex)
            {
                // Any other failure drops the overlay and lock, unless the entry is already
                // disposed.
                NLogHelper.LogError(LogModuleType.Program, $"【AiBeautify】Resume UI observe failed pl={playListUuid} page={pageUuid}", ex);
                if (!_disposed)
                {
                    HideOverlayAndClearSessionLock();
                    _refreshCapsule();
                }
            }
            finally
            {
                // Runs on every outcome. The subscription decision comes first and the gate is
                // released last, so a new resume cannot start before the old subscription is
                // settled.
                var svcFinally = AiBeautifyServices.Task;
                if (svcFinally is not null)
                {
                    FinalizeResumeProgressSubscription(svcFinally, playListUuid, pageUuid);
                }
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
            }
        }

        /// <summary>续接 observe 结束的订阅收口：仅当进程内服务包单例仍持有该页任务（<c>IsRunningInProcess</c>）时保留订阅，
        /// 否则摘掉 <see cref="OnTaskProgress"/>。</summary>
        internal bool FinalizeResumeProgressSubscription(IAiBeautifyTaskService svc, string playListUuid, string pageUuid)
        {
            // Returns true when the subscription is kept for an in-process task, and false after
            // unsubscribing.
            ArgumentNullException.ThrowIfNull(svc);
            // The page is recorded as attached first. If its task keeps running in process,
            // `IsBusy` and the pipeline's `finally` then treat it as adopted.
            if (!_disposed)
            {
                lock (_progressGate)
                {
                    _attachedPlayListUuid = playListUuid;
                    _attachedPageUuid = pageUuid;
                }
            }
            // After disposal the task is never kept, which falls through to clearing and
            // unsubscribing.
            var hasInProcessTask = !_disposed && svc.IsRunningInProcess(playListUuid, pageUuid);
            if (hasInProcessTask)
            {
                // This re-check under the lock keeps the subscription only if no other path moved
                // the attached pair to a different page since it was set above.
                lock (_progressGate)
                {
                    if (!IsSamePage(_attachedPlayListUuid, _attachedPageUuid, playListUuid, pageUuid))
                    {
                        hasInProcessTask = false;
                    }
                }
            }
            if (hasInProcessTask)
            {
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"【AiBeautify】Resume attached to in-process task, keep progress subscription pl={playListUuid} page={pageUuid}");
                return true;
            }
            // The attached pair is cleared only if it still names this page, so an attachment to
            // another page made meanwhile is left in place.
            lock (_progressGate)
            {
                if (IsSamePage(_attachedPlayListUuid, _attachedPageUuid, playListUuid, pageUuid))
                {
                    _attachedPlayListUuid = null;
                    _attachedPageUuid = null;
                }
            }
            // Unsubscribes even when another page is still attached, because every path shares the
            // single `OnTaskProgress` handler.
            svc.ProgressChanged -= OnTaskProgress;
            NLogHelper.LogDebug(LogModuleType.Program,
                $"【AiBeautify】Resume observe end, unsubscribe progress pl={playListUuid} page={pageUuid} disposed={_disposed}");
            return false;
        }

        /// <summary>单测专用：挂上进度订阅，便于验证 <see cref="FinalizeResumeProgressSubscription"/>。</summary>
        internal void SubscribeProgressForTests(IAiBeautifyTaskService svc)
        {
            ArgumentNullException.ThrowIfNull(svc);
            svc.ProgressChanged -= OnTaskProgress;
            svc.ProgressChanged += OnTaskProgress;
        }

        /// <summary>
        /// The prefetch runs on the thread pool with `ConfigureAwait(false)`, so the re-sync has to
        /// be posted back to the UI thread.
        /// </summary>
        private async Task ObservePrefetchAndResyncAsync(string playListUuid, string pageUuid)
        {
            try
            {
                await Task.Run(() => AiBeautifyServices.PageQuery?.PrefetchIntoCache(playListUuid, pageUuid)).ConfigureAwait(false);
                // Re-syncing after `Dispose` would touch a torn-down entry, so it stops here.
                if (_disposed || _lifetimeCancellation.IsCancellationRequested)
                {
                    return;
                }
                UiDispatcherProvider.Post(() => SyncOverlayToHostPageCore(playListUuid, pageUuid));
            }
            catch (Exception ex)
            {
                // A failed prefetch is only logged. No re-sync follows, and the overlay stays
                // hidden.
                NLogHelper.LogError(LogModuleType.Program, $"【AiBeautify】Sync 预取页态失败 pl={playListUuid} page={pageUuid}", ex);
            }
        }

        /// <summary>
        /// Unlocks the active playlist only, then hides the overlay. If the active pointer is null,
        /// that null is passed to the lock helper as it stands.
        /// </summary>
        private void HideOverlayAndClearSessionLock()
        {
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, false);
            _hideOverlay();
        }

        /// <summary>
        /// Used for event-driven endings, where the event's playlist may differ from the active
        /// one.
        /// </summary>
        private void HideOverlayAndClearSessionLock(string eventPlayListUuid)
        {
            AiBeautifyListLockHelper.SetSessionLock(eventPlayListUuid, false);
            // 事件所属列表与当前活动列表不同时两边都解锁，避免残留锁。
            if (!string.Equals(eventPlayListUuid, _activePlayListUuid, StringComparison.OrdinalIgnoreCase))
            {
                AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, false);
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】Terminal clear lock dual-page event={eventPlayListUuid} active={_activePlayListUuid}");
            }
            _hideOverlay();
        }

        /// <summary>
        /// Locks the active playlist for this session while an overlay for it is up.
        /// </summary>
        private void ApplySessionLock()
        {
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, true);
        }

        /// <summary>
        /// If the claim fails and preemption also fails, the method returns before drawing
        /// anything: no lock, no snapshot and no status-dot notice. The caller still goes on to
        /// submit.
        /// </summary>
        private void ShowRunningOverlayFresh()
        {
            // Overlay 互斥：占用失败且无法抢占时让步
            if (!_tryBeginBeautifyOverlay() && !_preemptBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Overlay Running 占用失败（互斥）");
                return;
            }
            // The overlay is mounted before its state is reset, so the reset steps, seeded text
            // and submitting step are what the user first sees.
            _ensureOverlayMounted();
            var state = _overlay;
            state.ResetStepsPending();
            SeedBeautifyOverlayChrome(state);
            state.EnterSubmittingStep(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"));
            // A fresh submit starts its timer at the current UTC time. Resume paths may re-pin it
            // to the recorded start.
            state.SetElapsedAnchorUtc(DateTime.UtcNow, ticking: true);
            state.Mode = AiOverlayMode.Running;
            _setOverlayBusy(true);
            ApplySessionLock();
            // Seeds the active page's snapshot at step 0, so a page switch before the first event
            // can still redraw the submitting state.
            RememberProgress(
                AiBeautifyTaskProgressKind.Submitting,
                stepIndex: 0,
                subtitle: ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"),
                downloadPercent: 0);
            NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Overlay Running shown");
            // Only the fresh path notifies the status dot; the resume redraw does not.
            NotifyStatusDotChanged();
        }

        /// <summary>美化状态变化 → 通知状态点刷新。</summary>
        private void NotifyStatusDotChanged()
        {
            try
            {
                // The status feed is optional, and a failure here is logged without stopping the
                // overlay flow.
                AiBeautifyServices.AiStatusFeed?.OnBeautifyRowChanged(_activePlayListUuid, _activePageUuid);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program,
                    $"【AiBeautify】Status dot notify failed pl={_activePlayListUuid} page={_activePageUuid}", ex);
            }
        }

        /// <summary>
        /// Unlike the fresh path, this redraw never preempts. If the claim fails, nothing is
        /// redrawn, wired or locked.
        /// </summary>
        private void ShowOrResumeOverlayFromSnapshot(string? hostPlayListUuid = null, string? hostPageUuid = null)
        {
            // Overlay 互斥：占用失败则不续接展示
            if (!_tryBeginBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】续 Overlay 占用失败（互斥）");
                return;
            }
            _ensureOverlayMounted();
            var resumeTask = AiBeautifyServices.Task;
            if (resumeTask is not null)
            {
                // The commands are rewired whenever the service exists, so cancel and retry act on
                // the current state.
                WireOverlayCommands(resumeTask);
            }
            var state = _overlay;
            SeedBeautifyOverlayChrome(state);
            // The anchor page is chosen in this order: host argument, then attached page, then
            // active page. A call with no arguments while attached to (P1, X) anchors on (P1, X)
            // even if the active pointer says (P2, Y).
            var anchorPl = hostPlayListUuid ?? _attachedPlayListUuid ?? _activePlayListUuid;
            var anchorPage = hostPageUuid ?? _attachedPageUuid ?? _activePageUuid;
            // 计时锚点以进程内任务登记的开始时间为准；查无登记则保持原锚点。
            if (resumeTask is not null && resumeTask.TryGetActiveStartedAtUtc(anchorPl ?? string.Empty, anchorPage ?? string.Empty, out var startedUtc))
            {
                state.SetElapsedAnchorUtc(startedUtc, ticking: true);
                var pipelineLog = LogModuleType.Program;
                NLogHelper.LogInfo(pipelineLog,
                    $"【AiBeautify】Overlay elapsed anchor re-pinned from in-process task start " +
                    $"pl={anchorPl} page={anchorPage}");
                // active 指针漂移时回拨到真实任务所在页
                if (!IsSamePage(_activePlayListUuid, _activePageUuid, anchorPl, anchorPage))
                {
                    var retargetLog = LogModuleType.Program;
                    NLogHelper.LogInfo(retargetLog,
                        $"【AiBeautify】Overlay active pointer self-healed pl={_activePlayListUuid}->{anchorPl} " +
                        $"page={_activePageUuid}->{anchorPage}");
                    _activePlayListUuid = anchorPl;
                    _activePageUuid = anchorPage;
                }
            }
            // `RememberProgress` never stores a blank key, so an empty-string key finds nothing
            // and leads to the no-snapshot branch.
            var key = (anchorPl ?? string.Empty, anchorPage ?? string.Empty);
            var hasSnapshot = _progressSnapshots.TryGetValue(key, out var snapshot);
            // A Downloading snapshot restores the download panel with its subtitle, or the default
            // title when the subtitle is blank, plus the recorded percent.
            if (hasSnapshot && snapshot.Kind == AiBeautifyTaskProgressKind.Downloading)
            {
                state.Mode = AiOverlayMode.Downloading;
                state.DownloadTitle = string.IsNullOrWhiteSpace(snapshot.Subtitle)
                    ? ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading")
                    : snapshot.Subtitle;
                state.DownloadPercent = snapshot.DownloadPercent;
                state.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
            }
            else
            {
                state.Mode = AiOverlayMode.Running;
                // A Running snapshot restores a non-blank subtitle and its step. `ApplyStepIndex`
                // returns the UI step that the title then follows.
                if (hasSnapshot)
                {
                    // 有快照：按快照恢复副标题与步骤
                    if (!string.IsNullOrWhiteSpace(snapshot.Subtitle))
                    {
                        state.SubtitleStream = snapshot.Subtitle;
                    }
                    SyncOverlayTitleToStep(state.ApplyStepIndex(snapshot.StepIndex));
                }
                else
                {
                    // 无快照：从提交步骤起步
                    state.ResetStepsPending();
                    state.EnterSubmittingStep(
                        ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title"),
                        ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"));
                }
            }
            // Both redraw branches end by marking the overlay busy and locking the active
            // playlist, which may have just been corrected above.
            _setOverlayBusy(true);
            ApplySessionLock();
            NLogHelper.LogInfo(LogModuleType.Program,
                $"【AiBeautify】Overlay resumed mode={state.Mode} " +
                $"step={(hasSnapshot ? snapshot.StepIndex : 0)} snapshot={hasSnapshot} " +
                $"anchorPl={anchorPl} anchorPage={anchorPage}");
        }

        /// <summary>标题 + 五步文案 + 取消（两条展示路径共享）。</summary>
        private static void SeedBeautifyOverlayChrome(AiCommonOverlayViewModel state)
        {
            // Sets the overlay title, the five step labels and the cancel text from resources.
            // Both the fresh and the resumed display call it before choosing a step.
            state.Title = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title");
            state.EnsureBeautifyStepsSeeded(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step0"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step1"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step2"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step3"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step4"));
            state.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
        }

        private void SyncOverlayTitleToStep(int uiStepIndex)
        {
            // Clamps the step into the list. With five steps, index 7 becomes 4 and index -1
            // becomes 0.
            var safe = Math.Clamp(uiStepIndex, 0, _overlay.Steps.Count - 1);
            // 标题跟随当前步骤文案
            _overlay.Title = _overlay.Steps[safe].Label;
        }

        /// <summary>可视 = 宿主当前显示该页。</summary>
        private bool IsHostShowingPage(string playListUuid, string pageUuid)
        {
            // A missing host context counts as not showing any page.
            var ctx = _getContext();
            if (ctx is null)
            {
                return false;
            }
            return IsSamePage(ctx.Value.PlayListUuid, ctx.Value.PageUuid, playListUuid, pageUuid);
        }

        /// <summary>
        /// Both values on the left must be non-blank, and matching is ordinal and case-sensitive.
        /// Two nulls give false, and ("A", "p") never matches ("a", "p").
        /// </summary>
        private static bool IsSamePage(
            string? leftPlayList,
            string? leftPage,
            string? rightPlayList,
            string? rightPage)
            => !string.IsNullOrWhiteSpace(leftPlayList)
               && !string.IsNullOrWhiteSpace(leftPage)
               && string.Equals(leftPlayList, rightPlayList, StringComparison.Ordinal)
               && string.Equals(leftPage, rightPage, StringComparison.Ordinal);

        /// <summary>
        /// Shown only on the page that owns the task; otherwise only the visual is hidden, so no
        /// panel covers an unrelated page.
        /// </summary>
        private void ShowFailedOverlay()
        {
            if (!IsHostShowingPage(_activePlayListUuid!, _activePageUuid!))
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】失败盖板跳过：宿主不在发起页 active={_activePlayListUuid}/{_activePageUuid}");
                _hideOverlayVisual();
                return;
            }
            // May preempt an idle holder, but not one showing a running or downloading task.
            if (!TryAcquireBeautifyOverlayForFailedPanel())
            {
                return;
            }
            WireOverlayCommands(AiBeautifyServices.Task);
            _ensureOverlayMounted();
            var state = _overlay;
            // The beautify-failed panel: its primary button runs the full retry (`RetryAsync`) and
            // its secondary button reverts.
            state.Failed.Message = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify");
            state.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_RetryBeautify");
            state.Failed.SecondaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Revert");
            state.Mode = AiOverlayMode.FailedBeautify;
            _setOverlayBusy(true);
            ApplySessionLock();
        }

        /// <summary>
        /// The download-failed panel. Its mode sends the primary button to
        /// `RetryLocalizeFromFailedAsync` instead of a full retry.
        /// </summary>
        private void ShowFailedDownloadOverlay()
        {
            if (!IsHostShowingPage(_activePlayListUuid!, _activePageUuid!))
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】下载失败盖板跳过：宿主不在发起页 active={_activePlayListUuid}/{_activePageUuid}");
                _hideOverlayVisual();
                return;
            }
            if (!TryAcquireBeautifyOverlayForFailedPanel())
            {
                return;
            }
            WireOverlayCommands(AiBeautifyServices.Task);
            _ensureOverlayMounted();
            var state = _overlay;
            state.Failed.Message = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailDownload");
            state.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_RetryDownload");
            state.Failed.SecondaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Revert");
            // `RetryPrimaryCommand` reads this mode at click time to choose between the two retry
            // paths.
            state.Mode = AiOverlayMode.FailedDownload;
            _setOverlayBusy(true);
            ApplySessionLock();
        }

        /// <summary>取得美化 Overlay 给失败盖板：先常规独占；失败时若占用方不在跑任务则抢占；
        /// 被真任务（Running/Downloading）占用则不抢占。</summary>
        private bool TryAcquireBeautifyOverlayForFailedPanel()
        {
            // The ordinary claim is tried first, and preemption only when that fails.
            if (_tryBeginBeautifyOverlay())
            {
                return true;
            }
            var mode = _overlay.Mode;
            // A holder in Running or Downloading mode is showing a live task, so a failed panel
            // must not replace it.
            if (mode is AiOverlayMode.Running or AiOverlayMode.Downloading)
            {
                NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】失败 Overlay 占用失败（互斥 mode={_overlay.Mode}）");
                return false;
            }
            if (!_preemptBeautifyOverlay())
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】失败 Overlay 抢占失败");
                return false;
            }
            // `Mode` is logged before the panel changes it, so the log shows the mode that was
            // preempted.
            NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】失败 Overlay 抢占成功（原 mode={_overlay.Mode}，占用方不在本页 Running）");
            return true;
        }

        private void WireOverlayCommands(IAiBeautifyTaskService task)
        {
            // Cancel first asks the user. Only a confirmed cancel calls `CancelActiveAsync`, which
            // reads the active pointer at that moment.
            _overlay.CancelCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object?>(_ =>
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Overlay 取消点击 → 确认框");
                _errorPresenter.ConfirmExitUnfinishedAsync(
                    async () =>
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Overlay 取消已确认");
                        await CancelActiveAsync().ConfigureAwait(true);
                    },
                    () => NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Overlay 取消已放弃"));
            });
            // Chosen at click time: the download-failed mode retries only the download, and any
            // other mode runs the full pipeline again.
            _overlay.RetryPrimaryCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object?>(async _ =>
            {
                if (_overlay.Mode == AiOverlayMode.FailedDownload)
                {
                    await RetryLocalizeFromFailedAsync().ConfigureAwait(true);
                }
                else
                {
                    try
                    {
                        // A full retry goes through `RunAsync`, media confirmation included. Its
                        // exceptions are handled here because the pipeline core does not catch
                        // them.
                        await RetryAsync().ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】Retry failed", ex);
                        _errorPresenter.PresentBusinessCode(AiCommonError.UnknownCode);
                        HideOverlayAndClearSessionLock();
                        _refreshCapsule();
                    }
                }
            });
            // The secondary button always means revert, with its own confirmation dialog.
            _overlay.RetrySecondaryCommand = new Microsoft.Practices.Composite.Presentation.Commands.DelegateCommand<object?>(_ => RevertToOriginalActive());
        }

        /// <summary>
        /// Retries only the download step of the active page, using the resume gate rather than
        /// `_running`.
        /// </summary>
        private async Task RetryLocalizeFromFailedAsync()
        {
            var svc = AiBeautifyServices.Task;
            var pl = _activePlayListUuid;
            var page = _activePageUuid;
            // Without a service or an active page there is nothing to retry, so only the capsule
            // is refreshed.
            if (svc is null || string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】RetryLocalize skipped: no context");
                _refreshCapsule();
                return;
            }
            // A download retry or persisted resume already in flight shows the same busy prompt as
            // the submit gate.
            if (Interlocked.CompareExchange(ref _resumeInFlight, ResumeInFlight, ResumeIdle) != ResumeIdle)
            {
                _errorPresenter.PresentBusinessCode(60012);
                return;
            }
            try
            {
                WireOverlayCommands(svc);
                // The handler is subscribed before the call, so progress from the retried download
                // reaches the overlay. The `finally` below leaves the subscription in place.
                svc.ProgressChanged -= OnTaskProgress;
                svc.ProgressChanged += OnTaskProgress;
                var accepted = await svc.RetryLocalizeAsync(pl, page, _lifetimeCancellation.Token).ConfigureAwait(true);
                // A declined retry is only logged, and the current panel stays.
                if (!accepted && !_disposed)
                {
                    NLogHelper.LogInfo(LogModuleType.Program, $"【AiBeautify】RetryLocalize returned false pl={pl} page={page}");
                }
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】RetryLocalize cancelled by lifecycle");
            }
            catch (Exception ex)
            {
                // An unexpected failure puts the download-failed panel back so the user can try
                // again.
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】RetryLocalize UI failed", ex);
                if (!_disposed)
                {
                    ShowFailedDownloadOverlay();
                }
            }
            finally
            {
                // Runs on every outcome: the gate is released and the capsule refreshed.
                Interlocked.Exchange(ref _resumeInFlight, ResumeIdle);
                _refreshCapsule();
            }
        }

        /// <summary>美化全链路进度事件入口。</summary>
        private void OnTaskProgress(AiBeautifyTaskProgressEvent ev)
        {
            // Not awaited, so the service's event raise is never blocked by UI work or the Ready
            // callback.
            _ = ObserveTaskProgressAsync(ev);
        }

        /// <summary>进度事件异步观察者：异常只记日志。</summary>
        private async Task ObserveTaskProgressAsync(AiBeautifyTaskProgressEvent ev)
        {
            try
            {
                // `ConfigureAwait(false)`: the release step below may run on a pool thread, which
                // is why it guards its state with `_progressGate`.
                await HandleTaskProgressAsync(ev).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】Entry progress callback failed", ex);
            }
            // Runs after the handler finished or failed, so a terminal event for the attached page
            // still ends the subscription after the Ready callback has been awaited.
            ReleaseAttachedSubscriptionOnTerminal(ev);
        }

        /// <summary>终端态释放挂接任务的进度订阅；下一次美化由启动恢复 / 切页 Sync 重接。</summary>
        internal void ReleaseAttachedSubscriptionOnTerminal(AiBeautifyTaskProgressEvent ev, IAiBeautifyTaskService? progressSource = null)
        {
            // Submitting and Downloading events never release; only Ready, Failed and Cancelled
            // do.
            if (ev.Kind is not (AiBeautifyTaskProgressKind.Ready
                or AiBeautifyTaskProgressKind.Failed
                or AiBeautifyTaskProgressKind.Cancelled))
            {
                return;
            }
            lock (_progressGate)
            {
                // Only the attached page's own terminal event releases it. A Ready for page B
                // leaves an attachment to page A intact.
                if (!IsSamePage(_attachedPlayListUuid, _attachedPageUuid, ev.PlayListUuid, ev.PageUuid))
                {
                    return;
                }
                _attachedPlayListUuid = null;
                _attachedPageUuid = null;
            }
            // 摘绑落在调用方显式传入的服务实例上；未传入则读 AiBeautifyServices.Task。
            var svc = progressSource ?? AiBeautifyServices.Task;
            if (svc is not null)
            {
                svc.ProgressChanged -= OnTaskProgress;
            }
            NLogHelper.LogInfo(LogModuleType.Program,
                $"【AiBeautify】Attached task terminal kind={ev.Kind}, unsubscribe progress pl={ev.PlayListUuid} page={ev.PageUuid}");
        }

        /// <summary>按页更新 Overlay；Running=全流水线进度条，Downloading=图片下载进度条，Ready=摘 Overlay 并交付回调。</summary>
        internal async Task HandleTaskProgressAsync(AiBeautifyTaskProgressEvent ev)
        {
            // Null events throw. After `Dispose` cancels the lifetime token, events are ignored.
            ArgumentNullException.ThrowIfNull(ev);
            if (_lifetimeCancellation.IsCancellationRequested)
            {
                return;
            }
            // 先同步更新 UI（或投递到 UI 线程），再交付 Ready 回调，二者之间不插 await。
            if (UiDispatcherProvider.IsOnUiThread())
            {
                ApplyTaskProgressToUi(ev);
            }
            else
            {
                // When posted, the UI update is queued, and it may run after the Ready callback
                // below has started.
                UiDispatcherProvider.Post(() => ApplyTaskProgressToUi(ev));
            }
            // Only Ready events with a handler go on to delivery.
            if (ev.Kind != AiBeautifyTaskProgressKind.Ready || _onReady is null)
            {
                return;
            }
            // Checked and set under the lock, so one armed task delivers at most once. Two Ready
            // events arriving together means the first sets the flag and calls `onReady`, and the
            // second returns.
            lock (_progressGate)
            {
                if (_disposed || _readyDelivered)
                {
                    return;
                }
                _readyDelivered = true;
            }
            try
            {
                // The lifetime token lets `Dispose` cancel a callback still running.
                await _onReady(ev, _lifetimeCancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_lifetimeCancellation.IsCancellationRequested)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "【AiBeautify】Entry Ready callback cancelled by lifecycle");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Program, "【AiBeautify】Entry Ready callback failed", ex);
            }
        }

        /// <summary>重置 Ready 回调交付标志：每次提交/挂接新任务前调用。</summary>
        private void ArmReadyDelivery()
        {
            // Clears the one-time flag under the same lock that delivery checks, so re-arming and
            // delivery cannot interleave.
            lock (_progressGate)
            {
                _readyDelivered = false;
            }
        }

        /// <summary>提示上一个美化任务仍在进行。</summary>
        private void PresentWaitPreviousTask()
        {
            // Shared prompt for a rejected start while another task holds the pipeline.
            _errorPresenter.PresentBusinessCode(60012);
        }

        /// <summary>把进度事件按所属页记快照并投到 Overlay；非宿主当前页只记快照或摘可视。</summary>
        private void ApplyTaskProgressToUi(AiBeautifyTaskProgressEvent ev)
        {
            // Runs on the UI thread. Snapshots are recorded for the event's own page whether or
            // not it is visible; drawing happens only when the host shows that page.
            var isCurrentHostPage = IsHostShowingPage(ev.PlayListUuid, ev.PageUuid);
            switch (ev.Kind)
            {
                case AiBeautifyTaskProgressKind.Submitting:
                    // A Submitting event records its step and subtitle with a download percent of
                    // 0.
                    RememberProgress(ev.Kind, ev.StepIndex, ev.Subtitle, 0, ev.PlayListUuid, ev.PageUuid);
                    NLogHelper.LogDebug(LogModuleType.Program,
                        $"【AiBeautify】Entry OnProgress Running step={ev.StepIndex} subtitle={ev.Subtitle} " +
                        $"mode={_overlay.Mode} visible={isCurrentHostPage}");
                    if (isCurrentHostPage)
                    {
                        var state = _overlay;
                        // If the overlay is in another mode, for example hidden after a page
                        // switch, it is redrawn from the snapshot just stored before the step is
                        // applied.
                        if (state.Mode != AiOverlayMode.Running)
                        {
                            ShowOrResumeOverlayFromSnapshot(ev.PlayListUuid, ev.PageUuid);
                        }
                        // 副标题非空才覆盖
                        if (!string.IsNullOrWhiteSpace(ev.Subtitle))
                        {
                            state.SubtitleStream = ev.Subtitle;
                        }
                        // The title follows the label of the step returned by `ApplyStepIndex`.
                        SyncOverlayTitleToStep(state.ApplyStepIndex(ev.StepIndex));
                    }
                    break;
                case AiBeautifyTaskProgressKind.Downloading:
                    RememberProgress(ev.Kind, ev.StepIndex, ev.Subtitle, ev.DownloadPercent, ev.PlayListUuid, ev.PageUuid);
                    // The download view is drawn only on the visible page and only through the
                    // ordinary claim, never by preemption.
                    if (!isCurrentHostPage || !_tryBeginBeautifyOverlay())
                    {
                        break;
                    }
                    _ensureOverlayMounted();
                    var dlState = _overlay;
                    // Switching to Downloading mode replaces the step view with the download title
                    // and the percent from the event.
                    dlState.Mode = AiOverlayMode.Downloading;
                    dlState.DownloadTitle = string.IsNullOrWhiteSpace(ev.Subtitle)
                        ? ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Downloading")
                        : ev.Subtitle;
                    dlState.DownloadPercent = ev.DownloadPercent;
                    dlState.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
                    _setOverlayBusy(true);
                    ApplySessionLock();
                    break;
                case AiBeautifyTaskProgressKind.Ready:
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"【AiBeautify】Entry UI Ready pl={ev.PlayListUuid} page={ev.PageUuid} visible={isCurrentHostPage}");
                    // Ready clears that page's snapshot and drops the overlay and locks even when
                    // the page is not visible. `HandleTaskProgressAsync` runs the result callback.
                    ClearProgressSnapshot(ev.PlayListUuid, ev.PageUuid);
                    // Ready 回调由 HandleTaskProgressAsync 交付；此处只摘 Overlay
                    HideOverlayAndClearSessionLock(ev.PlayListUuid);
                    _refreshCapsule();
                    break;
                case AiBeautifyTaskProgressKind.Failed:
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"【AiBeautify】Entry UI Failed pl={ev.PlayListUuid} page={ev.PageUuid} code={ev.ErrorCode} visible={isCurrentHostPage}");
                    // Local download failure codes are split here: -997 gets the download-failed
                    // panel and the rest get the beautify-failed panel. Neither shows a
                    // business-code message.
                    if (ev.ErrorCode is {} localDownloadFail && AiCommonBusinessCodes.IsLocalDownloadFailCode(localDownloadFail))
                    {
                        ClearProgressSnapshot(ev.PlayListUuid, ev.PageUuid);
                        if (isCurrentHostPage)
                        {
                            if (localDownloadFail == -997)
                            {
                                ShowFailedDownloadOverlay();
                            }
                            else
                            {
                                ShowFailedOverlay();
                            }
                            MarkAiPageViewed(ev.PlayListUuid, ev.PageUuid);
                        }
                        else
                        {
                            _hideOverlayVisual();
                        }
                        _refreshCapsule();
                        break;
                    }
                    // This code also gets the beautify-failed panel without a message.
                    if (ev.ErrorCode == -995)
                    {
                        ClearProgressSnapshot(ev.PlayListUuid, ev.PageUuid);
                        if (isCurrentHostPage)
                        {
                            ShowFailedOverlay();
                            MarkAiPageViewed(ev.PlayListUuid, ev.PageUuid);
                        }
                        else
                        {
                            _hideOverlayVisual();
                        }
                        _refreshCapsule();
                        break;
                    }
                    // Other codes show their business message on the visible page. An invisible
                    // page only hides the visual.
                    if (ev.ErrorCode is { } failCode)
                    {
                        if (!isCurrentHostPage)
                        {
                            _hideOverlayVisual();
                            _refreshCapsule();
                            break;
                        }
                        _errorPresenter.PresentBusinessCode(failCode);
                        // These codes end the task for good: the message is shown and the overlay
                        // removed. Any other code falls through to the failed panel. 60008 hides
                        // the overlay, while a code outside the set shows the message and then the
                        // panel.
                        var terminal = failCode is 401
                            or 60008
                            or 60009
                            or 60012
                            or 1001005;
                        if (terminal)
                        {
                            ClearProgressSnapshot(ev.PlayListUuid, ev.PageUuid);
                            HideOverlayAndClearSessionLock(ev.PlayListUuid);
                            _refreshCapsule();
                            break;
                        }
                    }
                    // Also reached when the event has no error code: the failed panel appears
                    // without any message.
                    if (isCurrentHostPage)
                    {
                        ShowFailedOverlay();
                        MarkAiPageViewed(ev.PlayListUuid, ev.PageUuid);
                    }
                    else
                    {
                        _hideOverlayVisual();
                    }
                    _refreshCapsule();
                    break;
                // Cancelled always clears the page's snapshot and drops the overlay and locks,
                // wherever the host is.
                case AiBeautifyTaskProgressKind.Cancelled:
                    ClearProgressSnapshot(ev.PlayListUuid, ev.PageUuid);
                    HideOverlayAndClearSessionLock(ev.PlayListUuid);
                    _refreshCapsule();
                    break;
            }
        }

        /// <summary>
        /// Overload keyed on the active page, used by the paths that have just set `_active*`.
        /// </summary>
        private void RememberProgress(AiBeautifyTaskProgressKind kind, int stepIndex, string? subtitle, double downloadPercent = 0)
        {
            RememberProgress(kind, stepIndex, subtitle, downloadPercent, _activePlayListUuid, _activePageUuid);
        }

        /// <summary>进度快照按事件所属页记账。</summary>
        private void RememberProgress(AiBeautifyTaskProgressKind kind, int stepIndex, string? subtitle,
            double downloadPercent, string? snapshotPlayListUuid, string? snapshotPageUuid)
        {
            // 无所属页不立键，避免多页共享同一槽。
            if (string.IsNullOrWhiteSpace(snapshotPlayListUuid) || string.IsNullOrWhiteSpace(snapshotPageUuid))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "【AiBeautify】RememberProgress dropped: snapshot owner page missing");
                return;
            }
            // Only the latest progress per page is kept; each call overwrites the previous tuple.
            _progressSnapshots[(snapshotPlayListUuid, snapshotPageUuid)] =
                (kind, stepIndex, subtitle, downloadPercent);
        }

        /// <summary>清快照。可定位页 ⇒ 仅清该页；否则全清。</summary>
        private void ClearProgressSnapshot(string? byPlayListUuid = null, string? byPageUuid = null)
        {
            // Missing arguments fall back to the active page. If either value is still blank,
            // every snapshot is cleared; two nulls with no active page clear the whole dictionary.
            var pl = byPlayListUuid ?? _activePlayListUuid;
            var page = byPageUuid ?? _activePageUuid;
            if (string.IsNullOrWhiteSpace(pl) || string.IsNullOrWhiteSpace(page))
            {
                _progressSnapshots.Clear();
                return;
            }
            _progressSnapshots.Remove((pl, page));
        }

        private System.Threading.Tasks.Task<bool> ConfirmDeleteUnsupportedAsync()
        {
            // `TrySetResult` makes the first answer win; any later callback is ignored.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            _errorPresenter.ConfirmDeleteUnsupported(
                onConfirm: () => tcs.TrySetResult(true),
                onCancel: () => tcs.TrySetResult(false));
            return tcs.Task;
        }

        /// <summary>
        /// Idempotent: only the first call passes the locked check-and-set. The overlay is left
        /// visible, and an in-process task is only logged, never cancelled.
        /// </summary>
        public void Dispose()
        {
            lock (_progressGate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }
            var svc = AiBeautifyServices.Task;
            if (svc is not null)
            {
                // Unsubscribing first stops new events from reaching handlers that are about to
                // lose their token and snapshots.
                svc.ProgressChanged -= OnTaskProgress;
            }
            if (_activePlayListUuid is not null && _activePageUuid is not null)
            {
                var inProcess = svc is not null && svc.IsRunningInProcess(_activePlayListUuid, _activePageUuid);
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"【AiBeautify】Entry disposed, unsubscribe progress pl={_activePlayListUuid} page={_activePageUuid} inProcess={inProcess}");
            }
            // Releases the active playlist's lock even if its task is still running in process.
            AiBeautifyListLockHelper.SetSessionLock(_activePlayListUuid, false);
            _progressSnapshots.Clear();
            // Cancelling before disposing lets pending callbacks see a cancelled token, which
            // routes them to their lifecycle-cancel branches.
            _lifetimeCancellation.Cancel();
            _lifetimeCancellation.Dispose();
        }
    }
}
