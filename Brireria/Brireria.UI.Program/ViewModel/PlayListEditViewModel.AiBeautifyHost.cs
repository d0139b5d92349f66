/*
 * Connects the playlist editor view model to the AI beautify feature and to the traffic-program
 * protocol table. A single AiBeautifyEntry is built lazily and wired to callbacks that read this
 * view model's current scene, program size, delete and save actions and shared overlay state. A
 * persistence gate writes back the HTML editor session before a page switch, an export or a close.
 * The shared overlay busy flag drives the edit lock, the AI entry flags and the capsule mode,
 * which also depends on the stored beautify status of the page. For traffic programs,
 * UpdatePlayListModel converts the model, stores the converted program and then sets the protocol
 * text, whose setter rebuilds the numbered protocol rows from that stored program.
 */
using System; // Type, Array, Enum...
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq; // Linq扩展方法
using Brireria.Base.Log;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using System.Runtime.InteropServices;
using Brireria.Base.Threading;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.AiBeautify.Model;
using Brireria.Core.AiCommon.Model;
using Brireria.Core.AiCommon.Slot;
using Brireria.Core.Program.Model;
using Brireria.UI.Program.View;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.Program.JtProgram.MediaWidget;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        // ═══════════════════════════════════════════════════════════════
        //  AI美化：入口构造（ViewModel 负责编组，各 Service 只暴露显式方法）
        // ═══════════════════════════════════════════════════════════════
        private AiBeautifyEntry EnsureAiBeautifyEntry()
        {
            // Created on first use and then reused. Every callback is a lambda that reads state
            // when it is called, so later scene or program changes are seen without rebuilding the
            // entry.
            return _aiBeautifyEntry ??= new AiBeautifyEntry(
                getScene: () => SelectedSceneListItem,
                getContext: () =>
                {
                    // Returns null when the program uuid is blank, no scene is selected or the
                    // model is missing. Otherwise width and height are clamped to at least 1 and
                    // then truncated, e.g. 0.4 becomes 1 and 1920.7 becomes 1920.
                    string? programUuid = playListModel?.Uuid;
                    Guid? sceneUuid = SelectedSceneListItem?.Uuid;
                    if (string.IsNullOrWhiteSpace(programUuid) || sceneUuid == null || playListModel == null)
                    {
                        return null;
                    }
                    return (programUuid,
                        sceneUuid.Value.ToString(),
                        (int)Math.Max(1d, playListModel.Width),
                        (int)Math.Max(1d, playListModel.Height));
                },
                deleteWidgetById: DeleteWidgetForAiBeautify,
                deleteEmptyContainers: DeleteEmptyContainersForAiBeautify,
                saveData: () => SaveData(true, false),
                refreshCapsule: RefreshAiCapsuleMode,
                ensureOverlayMounted: () => AiOverlayMountRequested?.Invoke(),
                overlay: AiOverlayState,
                setOverlayBusy: SetAiOverlayBusy,
                hideOverlay: () => EndOverlay(AiOverlayOwner.Beautify),
                onReady: (progress, ct) =>
                    AiBeautifyReadyAsync?.Invoke(progress, ct) ?? Task.CompletedTask,
                tryBeginBeautifyOverlay: () => TryBeginOverlay(AiOverlayOwner.Beautify),
                hideOverlayVisual: HideBeautifyOverlayVisual,
                onBeforeSubmit: AiResize.OnBeautifyStarted,
                preemptBeautifyOverlay: () => PreemptOverlay(AiOverlayOwner.Beautify));
        }

        /// <summary>编辑器已显示美化成功页时，同步覆盖层到当前宿主节目与节目级绑定。</summary>
        private void SyncAiBeautifyOverlayToCurrentPage()
        {
            // Either id can be null when no program or no scene is loaded.
            EnsureAiBeautifyEntry().SyncOverlayToHostPage(
                playListModel?.Uuid,
                SelectedSceneListItem?.Uuid.ToString());
        }

        /// <summary>
        /// 切页/导出前确保 HTML 编辑器脏会话已写回。
        /// 切页时失败则丢弃脏会话并放行；其他场景失败时提示并返回 false。
        /// </summary>
        public Task<bool> EnsureHtmlEditorPersistedAsync(
            HtmlEditorPersistReason reason,
            CancellationToken cancellationToken = default)
        {
            // Runs the core check on the UI dispatcher at normal priority, because it shows the
            // saving mask and result toasts. The same cancellation token goes to both the dispatch
            // and the core.
            return UiDispatcherProvider.Current.InvokeAsync(
                () => EnsureHtmlEditorPersistedCoreAsync(reason, cancellationToken),
                UiDispatchPriority.Normal,
                cancellationToken);
        }

        /// <summary>
        /// Uses the Export reason, so a failed write-back shows a toast and returns false rather
        /// than discarding the session.
        /// </summary>
        public Task<bool> EnsureHtmlEditorPersistedForExportAsync(
            CancellationToken cancellationToken = default)
        {
            return EnsureHtmlEditorPersistedAsync(
                HtmlEditorPersistReason.Export,
                cancellationToken);
        }

        private async Task<bool> EnsureHtmlEditorPersistedCoreAsync(
            HtmlEditorPersistReason reason,
            CancellationToken cancellationToken)
        {
            // When no editor has registered a persist function there is nothing to write back, so
            // the gate passes.
            var persistFn = PersistHtmlEditorAsync;
            if (persistFn == null)
            {
                return true;
            }

            // The mask is shown only when the editor reports dirty content; a missing dirty hook
            // counts as clean.
            if (IsHtmlEditorDirtyFunc?.Invoke() == true)
            {
                CommonSavingMask.Instance.ShowMask();
            }

            try
            {
                var persist = await persistFn(reason, cancellationToken);
                if (persist.Success)
                {
                    return true;
                }

                // The mask is hidden here before logging and toasting, and the finally block hides
                // it again, so every exit path ends with the mask hidden.
                CommonSavingMask.Instance.HideMask();
                // On a page switch a failed write-back does not block. The dirty session is
                // discarded when a discard hook exists and true is returned, so those unsaved
                // edits are lost.
                if (reason == HtmlEditorPersistReason.Switch)
                {
                    NLogHelper.LogWarn(
                        LogModuleType.BTBx,
                        $"【AiBeautify】切节目导出失败已丢弃脏会话放行 code={persist.ErrorCode} msg={persist.ErrorMessage}");
                    if (DiscardHtmlEditorAsync != null)
                    {
                        await DiscardHtmlEditorAsync(cancellationToken);
                    }
                    return true;
                }

                NLogHelper.LogWarn(
                    LogModuleType.BTBx,
                    $"【AiBeautify】HTML导出失败 reason={reason} code={persist.ErrorCode} msg={persist.ErrorMessage}");

                // Shows the persist error message when one is given, otherwise the generic retry
                // text.
                string toast = string.IsNullOrWhiteSpace(persist.ErrorMessage)
                    ? ResourceDictionaryManager.GetResource("AiBeautify_SaveFailedRetry")
                    : persist.ErrorMessage;
                Brireria.UI.Common.View.ResultBox.Instance.ShowResult(toast, ResultType.Error);
                return false;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns false for every reason, including Switch, so a cancelled
                // switch is blocked rather than discarded.
                CommonSavingMask.Instance.HideMask();
                NLogHelper.LogInfo(
                    LogModuleType.CaSys_PlayListEdit,
                    $"【AiBeautify】【HtmlEditor】持久化门禁取消 reason={reason}");
                return false;
            }
            catch (Exception ex)
            {
                CommonSavingMask.Instance.HideMask();
                // Handles an exception during a switch like a failed result. The discard call has
                // its own try, so a discard error is only logged and the switch still proceeds.
                if (reason == HtmlEditorPersistReason.Switch)
                {
                    NLogHelper.LogWarn(
                        LogModuleType.BTBx,
                        $"【AiBeautify】切节目持久化异常已丢弃脏会话放行 msg={ex.Message}");
                    if (DiscardHtmlEditorAsync != null)
                    {
                        try
                        {
                            await DiscardHtmlEditorAsync(cancellationToken);
                        }
                        catch (Exception discardEx)
                        {
                            NLogHelper.LogError(
                                LogModuleType.BTBx,
                                "【AiBeautify】切节目丢弃脏会话失败",
                                discardEx);
                        }
                    }
                    return true;
                }

                // For reasons other than Switch, the exception is logged, a generic retry toast is
                // shown and false blocks the caller.
                NLogHelper.LogError(
                    LogModuleType.BTBx,
                    $"【AiBeautify】HTML导出异常 reason={reason} msg={ex.Message}",
                    ex);
                Brireria.UI.Common.View.ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("AiBeautify_SaveFailedRetry"),
                    ResultType.Error);
                return false;
            }
            finally
            {
                CommonSavingMask.Instance.HideMask();
            }
        }

        /// <summary>当前页在编辑器已展示成功（或已确认已美化）后，悬浮控件切换到已绑定版本。</summary>
        private async Task ObserveAiBeautifyPageActivatedAsync(PageInfo pageInfo)
        {
            try
            {
                // A missing hook becomes a completed task. Errors are logged and not rethrown, so
                // callers never see a failure, and no cancellation is offered.
                await (AiBeautifyPageActivatedAsync?.Invoke(pageInfo, CancellationToken.None) ?? Task.CompletedTask);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AI, "【AiBeautify】【HtmlEditor】页面激活画布切换失败", ex);
            }
        }

        /// <summary>
        /// 供导出前恢复页面时调用。
        /// 导出恢复页码不能把业务页面猜成“已绑定美化版”；
        /// 按钮绑定状态必须等美化首次成功的明确回调，或列表筛选刷新后重新判断。
        /// </summary>
        public Task RaisePageActivatedForRestoreAsync(PageInfo pageInfo)
        {
            // The restore path only raises the activation callback; it sets no bound state itself.
            return ObserveAiBeautifyPageActivatedAsync(pageInfo);
        }

        private void DeleteWidgetForAiBeautify(string widgetUuid)
        {
            var scene = SelectedSceneListItem;
            // Does nothing when no scene or container list exists or the uuid is blank.
            if (scene?.Page?.WidgetContainers == null || string.IsNullOrWhiteSpace(widgetUuid))
            {
                return;
            }

            // Widget uuids are compared as strings. Only the first container holding a match is
            // passed to DeleteWidgetById, together with the scene, and the loop then stops.
            foreach (var container in scene.Page.WidgetContainers)
            {
                var widgets = container?.Contents?.Widgets;
                if (widgets != null && widgets.Any(w => w != null && w.Uuid.ToString() == widgetUuid))
                {
                    DeleteWidgetById(widgetUuid, container, scene);
                    return;
                }
            }
        }

        private void DeleteEmptyContainersForAiBeautify()
        {
            var scene = SelectedSceneListItem;
            if (scene?.Page?.WidgetContainers == null)
            {
                return;
            }

            // A container whose contents or widget list is null counts as empty. The uuids are
            // copied into a list first, so the loop walks a snapshot while containers are deleted.
            foreach (var uuid in scene.Page.WidgetContainers
                .Where(c => c?.Contents?.Widgets == null || c.Contents.Widgets.Count == 0)
                .Select(c => c.Uuid.ToString())
                .ToList())
            {
                DeleteWidgetContainerById(uuid, scene);
            }
        }

        /// <summary>供编辑器来源挂载/卸载后刷新胶囊状态条件。</summary>
        public void RefreshAiCapsuleMode()
        {
            // Assigns the recomputed mode. ComputeAiCapsuleMode reads the busy flag, the program
            // type, the fold state and the page record.
            AiCapsuleMode = ComputeAiCapsuleMode();
        }

        private bool IsCurrentPageAiBeautifyReady()
        {
            string? programUuid = playListModel?.Uuid;
            Guid? sceneUuid = SelectedSceneListItem?.Uuid;
            if (string.IsNullOrWhiteSpace(programUuid) || sceneUuid == null)
            {
                return false;
            }

            var pageQuery = AiBeautifyServices.PageQuery;
            if (pageQuery == null)
            {
                return false;
            }

            // Ready only when the page query finds a record for this program and scene with status
            // Succeeded. A missing service, ids or record gives false.
            BeautifyStatus? s = pageQuery.GetPage(programUuid, sceneUuid.Value.ToString())?.BeautifyStatus;
            return s == BeautifyStatus.Succeeded;
        }

        private void OnAiResizePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only visibility changes of the resize button matter. The three dependent bindings
            // are refreshed, and listeners are told the capsule changed only when the button
            // becomes visible.
            if (e.PropertyName != nameof(AiResize.IsButtonVisible))
            {
                return;
            }

            base.RaisePropertyChanged(nameof(AiResizeCapsuleButtonVisibility));
            base.RaisePropertyChanged(nameof(AiResizeCapsuleButtonMargin));
            base.RaisePropertyChanged(nameof(IsAiEntryResizeEnabled));
            if (AiResize.IsButtonVisible)
            {
                AiCapsuleModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// Checked in order: hidden for traffic programs, folded pages or a busy overlay; hidden
        /// without ids; with a stored record, RevertAndRebeautify only if it Succeeded and
        /// CanRevertToOriginal is 1, else hidden. Without a record, BeautifyOnly when the scene has
        /// an eligible picture or text, e.g. Succeeded with CanRevertToOriginal 0 gives Hidden.
        /// </summary>
        private AiCapsuleMode ComputeAiCapsuleMode()
        {
            if (IsJtProgram || IsFoldPage || _aiOverlayBusy)
            {
                return AiCapsuleMode.Hidden;
            }

            string? programUuid = playListModel?.Uuid;
            Guid? sceneUuid = SelectedSceneListItem?.Uuid;
            if (string.IsNullOrWhiteSpace(programUuid) || sceneUuid == null)
            {
                return AiCapsuleMode.Hidden;
            }

            // A missing query service is treated like a page with no record, so the eligibility
            // check decides.
            var page = AiBeautifyServices.PageQuery?.GetPage(programUuid, sceneUuid.Value.ToString());
            if (page != null)
            {
                if (page.BeautifyStatus == BeautifyStatus.Succeeded
                    && page.CanRevertToOriginal == 1)
                {
                    return AiCapsuleMode.RevertAndRebeautify;
                }
                return AiCapsuleMode.Hidden;
            }

            if (!AiBeautifyCapsuleEligibility.HasEligiblePictureOrText(SelectedSceneListItem))
            {
                return AiCapsuleMode.Hidden;
            }

            return AiCapsuleMode.BeautifyOnly;
        }

        /// <summary>
        /// Shows the resource text for the key as a tip toast.
        /// </summary>
        private static void OnAiBeautifyCapsuleStub(string resourceKey)
        {
            Brireria.UI.Common.View.ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource(resourceKey),
                ResultType.Tip);
        }

        /// <summary>调试入口：展示正常边框 + 运行态覆盖层（按钮灰化）。</summary>
        public void ShowRunningOverlayDebug()
        {
            // When another owner holds the overlay, a warning dialog is shown and nothing changes.
            if (!TryBeginOverlay(AiOverlayOwner.Beautify))
            {
                WindowManagement.ShowDialogWindow(
                    DialogType.Warning,
                    Visibility.Visible,
                    ResourceDictionaryManager.GetResource("AiBeautify_WaitPreviousTask"),
                    "");
                return;
            }

            // Commands are wired and the five step labels seeded before Running is set. Busy is
            // set only after the mode, so the capsule refresh it triggers already sees the running
            // overlay, and mounting is requested last.
            EnsureOverlayCommandsWired();
            var overlay = AiOverlayState;
            overlay.ResetStepsPending();
            overlay.EnsureBeautifyStepsSeeded(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step0"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step1"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step2"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step3"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Step4"));
            overlay.CancelText = ResourceDictionaryManager.GetResource("AiCommon_Overlay_Cancel");
            overlay.ElapsedText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Elapsed");
            overlay.EnterSubmittingStep(
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Title"),
                ResourceDictionaryManager.GetResource("AiBeautify_Overlay_SubmittingSubtitle"));
            overlay.Mode = AiOverlayMode.Running;
            SetAiOverlayBusy(true);
            RequestOverlayMount();
        }

        /// <summary>调试入口：展示正常边框 + 失败态覆盖层（双按钮灰化）。</summary>
        public void ShowFailedBeautifyOverlayDebug()
        {
            // Unlike the running variant, returns silently when the overlay cannot be taken.
            if (!TryBeginOverlay(AiOverlayOwner.Beautify))
            {
                return;
            }

            EnsureOverlayCommandsWired();
            var overlay = AiOverlayState;
            overlay.Failed.Message = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify");
            overlay.Failed.PrimaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_RetryBeautify");
            overlay.Failed.SecondaryText = ResourceDictionaryManager.GetResource("AiBeautify_Overlay_Revert");
            overlay.Mode = AiOverlayMode.FailedBeautify;
            SetAiOverlayBusy(true);
            RequestOverlayMount();
        }

        /// <summary>隐藏当前 AI 覆盖层。</summary>
        public void HideAiOverlay()
        {
            // With no owner recorded, the overlay is forced hidden and busy cleared directly;
            // otherwise the owner's end path does the cleanup.
            if (_aiOverlayOwner == AiOverlayOwner.None)
            {
                AiOverlayState.Mode = AiOverlayMode.Hidden;
                SetAiOverlayBusy(false);
                return;
            }

            EndOverlay(_aiOverlayOwner);
        }

        /// <summary>退出时判定：是否仍有 AI 任务在覆盖层 / 美化入口 / 自适应 / 任务槽位中未完成。</summary>
        public bool HasUnfinishedAiWork()
        {
            // Returns true on the first open source: a busy overlay in Running or FailedBeautify
            // mode, a busy beautify entry, unfinished resize work, or a held shared AI task slot.
            if (_aiOverlayBusy
                && (AiOverlayState.Mode == AiOverlayMode.Running || AiOverlayState.Mode == AiOverlayMode.FailedBeautify))
            {
                return true;
            }

            if (_aiBeautifyEntry?.IsBusy == true)
            {
                return true;
            }

            if (AiResize.HasUnfinishedWork)
            {
                return true;
            }

            return AiCommonTaskSlot.Instance.IsHeld;
        }

        /// <summary>
        /// 关软流程：取消进行中的 AI 自适应/美化任务并隐藏覆盖层。
        /// </summary>
        public void CancelUnfinishedAiWorkOnExit()
        {
            // Resize is cancelled first. The beautify cancel is started without waiting for it,
            // and the overlay is hidden right away, so exit is not held up.
            NLogHelper.LogInfo(LogModuleType.CaSys_PlayListEdit, "关软：取消未完成 AI 自适应/美化");
            AiResize.CancelForAppExit();
            _aiBeautifyEntry?.CancelActiveAsync();
            HideAiOverlay();
        }

        /// <summary>
        /// 关软流程：持久化 HTML 编辑内容，并等待后台物化完成。
        /// 任一步骤异常只记录日志，不阻断退出。
        /// </summary>
        public async Task PersistHtmlEditorOnCloseAsync()
        {
            // Each step has its own try, so a failed write-back still waits for background
            // materialization. The Close result is not checked; a failure only shows its toast.
            try
            {
                NLogHelper.LogInfo(LogModuleType.CaSys_PlayListEdit,
                    $"关软-统一出口：HTML 编辑内容持久化开始 dirty={IsHtmlEditorDirtyFunc?.Invoke()}");
                await EnsureHtmlEditorPersistedAsync(HtmlEditorPersistReason.Close);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CaSys_PlayListEdit, "关软-统一出口：HTML 编辑内容持久化失败（继续退出）", ex);
            }

            try
            {
                await AiBeautifyMarkHelper.WhenAllMaterializeAsync();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.CaSys_PlayListEdit, "关软-统一出口：等待后台物化完成异常（继续退出）", ex);
            }
        }

        /// <summary>仅用于关软确认框文案：列出具体哪一类任务未完成。</summary>
        public string GetUnfinishedAiExitMessage()
        {
            // When resize work is unfinished its message wins, even if beautify work is also open.
            return AiResize.HasUnfinishedWork
                ? ResourceDictionaryManager.GetResource("AiResize_ExitUnfinished")
                : ResourceDictionaryManager.GetResource("AiBeautify_ExitUnfinished");
        }

        /// <summary>
        /// Notifications fire only on a real change. The field is set before the refreshes because
        /// the lock, the entry flags and the capsule mode all read it.
        /// </summary>
        private void SetAiOverlayBusy(bool busy)
        {
            if (_aiOverlayBusy == busy)
            {
                return;
            }

            _aiOverlayBusy = busy;
            base.RaisePropertyChanged(nameof(IsEditAreaLocked));
            RaiseAiEntryEnableFlags();
            RefreshAiCapsuleMode();
        }

        private void EnsureOverlayCommandsWired()
        {
            // A non-null cancel command marks the commands as already wired, so they are created
            // once per overlay state.
            if (AiOverlayState.CancelCommand != null)
            {
                return;
            }

            // Cancel switches to the failed-state debug overlay. Both retry buttons hide the
            // overlay and show a tip for their label.
            AiOverlayState.CancelCommand = new DelegateCommand<object>(_ => ShowFailedBeautifyOverlayDebug());
            AiOverlayState.RetryPrimaryCommand = new DelegateCommand<object>(_ =>
            {
                HideAiOverlay();
                OnAiBeautifyCapsuleStub("AiBeautify_Overlay_RetryBeautify");
            });
            AiOverlayState.RetrySecondaryCommand = new DelegateCommand<object>(_ =>
            {
                HideAiOverlay();
                OnAiBeautifyCapsuleStub("AiBeautify_Overlay_Revert");
            });
        }

        /// <summary>
        /// 高清输入可见性
        /// </summary>
        public bool IsHDMIInSupport
        {
            get => _isHDMIInSupport;
            set => SetProperty(ref _isHDMIInSupport, value);
        }

        /// <summary>
        /// 环境媒体可见性
        /// </summary>
        public bool IsEnvironmentMediaSupport
        {
            get => _isEnvironmentMediaSupport;
            set => SetProperty(ref _isEnvironmentMediaSupport, value);
        }

        /// <summary>
        /// 节目类型（区分普通 / 交通），设置时同步 IsJtProgram。
        /// </summary>
        public ProgramType ProgramType
        {
            get => _programType;
            set
            {
                // IsJtProgram is true only for TransportMedia and is updated on every assignment.
                SetProperty(ref _programType, value);
                IsJtProgram = value == ProgramType.TransportMedia;
            }
        }
        public string JtProgramProtocol
        {
            get => _JtProgramProtocol;
            set
            {
                // Every assignment rebuilds the protocol table rows from the stored traffic
                // program.
                SetProperty(ref _JtProgramProtocol, value);
                GetJtProtocolModels();
            }
        }

        /// <summary>
        /// 根据当前数据刷新内存中的节目数据与交通节目协议内容
        /// </summary>
        /// <param name="playListData">要刷新的节目数据</param>
        public void UpdatePlayListModel(PlayListData playListData)
        {
            if (playListData != null)
            {
                // Null input is ignored. Aspect ratio is normalized before the model is published.
                NormalizeAspectRatioForLegacyPrograms(playListData);
                PlayListModel = playListData;
                UpdateJtProgramProtocol();
            }
        }

        /// <summary>
        /// 更新交通节目协议
        /// </summary>
        public void UpdateJtProgramProtocol()
        {
            if (ProgramType.IsJtProgram() && playListModel != null)
            {
                // Size is truncated to int. Only on Success are the stored program and the
                // protocol replaced, and the program is stored first because the protocol setter
                // rebuilds the rows from it; on failure both keep their old values.
                var jtProgram = new JtProgram((int)playListModel.Width, (int)playListModel.Height);
                if (jtProgram.ToTrafficModel(playListModel) == JtTranslatorCode.Success)
                {
                    _jtProgram = jtProgram;
                    JtProgramProtocol = jtProgram.ToTrafficProtocol();
                }
            }
        }

        public ICommand DurationChangedCommand
        {
            // Created on first access and always executable.
            get { return _durationChangedCommand ?? (_durationChangedCommand = new DelegateCommand<object>(DurationChanged, (arg) => { return true; })); }
        }

        /// <summary>
        /// A no-op for non-traffic programs.
        /// </summary>
        public void DurationChanged(object? obj)
        {
            if (ProgramType.IsJtProgram())    // 交通屏改变当前选中节目后保存数据（时长等属性发生改变时）
            {
                SaveData(true, false);
            }
        }

        public ObservableCollection<JtProtocolModel> JtProtocolModels
        {
            get => _jtProtocolModels;
            set => SetProperty(ref _jtProtocolModels, value);
        }
        private void GetJtProtocolModels()
        {
            // Leaves the table unchanged when there is no protocol text or no converted program.
            if (string.IsNullOrWhiteSpace(JtProgramProtocol) || _jtProgram == null)
            { // 未打开节目文件
                return;
            }
            // 记录当前选中组件Uuid，用于表格行高亮
            Guid? prevWidgetGuid = null;
            if (SelectedWidgetItem != null)
            {
                prevWidgetGuid = SelectedWidgetItem?.Uuid;
            }

            // Rows are numbered from 1: "[all]", then an item count that includes pages without
            // widgets. Each non-empty page adds a header, a param row and one or two rows per
            // widget, and an info row with the size ends the list.
            List<JtProtocolModel> models = new List<JtProtocolModel>();
            models.Add(new JtProtocolModel()
            {
                Index = 1,
                Context = "[all]"
            });
            models.Add(new JtProtocolModel()
            {
                Index = 2,
                Context = $"items={_jtProgram.Pages.Count}"
            });

            int index = 3;
            // pageIndex grows for every page, so skipped empty pages leave gaps, e.g. an empty
            // first page and a filled second page give "[item2]".
            int pageIndex = 1;
            foreach (JtPage page in _jtProgram.Pages)
            {
                if (page.Widgets.Count > 0)
                { // 仅显示添加了相应组件的页面
                    models.Add(new JtProtocolModel()
                    {
                        Index = index++,
                        Context = $"[item{pageIndex}]"
                    });
                    models.Add(new JtProtocolModel()
                    {
                        Index = index++,
                        Context = $"param={page.Duration},1,1,1,0,5,1"
                    });
                    foreach (JtWidgetContainer widget in page.Widgets)
                    {
                        if (widget is JtImageWidget imageWidget)
                        {
                            // 图片组件协议按分隔符拆为两行
                            string[] strs = imageWidget.ToTrafficProtocol().Split(Jt_Protocol_Separator);
                            // An image widget's protocol is split into two rows, and both are
                            // highlighted when that widget is selected.
                            models.Add(new JtProtocolModel()
                            {
                                Index = index++,
                                Context = strs[0] ?? "",
                                IsSelected = widget.Uuid == prevWidgetGuid
                            });
                            models.Add(new JtProtocolModel()
                            {
                                Index = index++,
                                Context = strs[1] ?? "",
                                IsSelected = widget.Uuid == prevWidgetGuid
                            });
                        }
                        else
                        {
                            // The separator is removed so other widgets stay on one row.
                            models.Add(new JtProtocolModel()
                            {
                                Index = index++,
                                Context = widget.ToTrafficProtocol().Replace(Jt_Protocol_Separator, "") ?? "",
                                IsSelected = widget.Uuid == prevWidgetGuid
                            });
                        }
                    }
                }
                pageIndex++;
            }
            // Takes the next index without incrementing. For example, one page with one text
            // widget gives rows 1 to 6, with info as row 6.
            models.Add(new JtProtocolModel()
            {
                Index = index,
                Context = $"info={_jtProgram.W},{_jtProgram.H}"
            });

            // 同步表格数据
            SyncJtProtocolModels(models);

            // 更新协议文本
            JtProtocolText = JtProgramProtocol;
        }
    }
}
