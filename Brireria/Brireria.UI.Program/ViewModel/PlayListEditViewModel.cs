/*
 * Holds the editing state of the play-list editor page: the selected page and container, the
 * publish-progress display, the text-edit box, the bottom-tab choice and the coordination of AI
 * beautify, AI resize and the shared AI overlay. Most public properties are computed from a few
 * backing flags, so each setter re-raises the computed properties that depend on it, and the
 * bindings stay consistent. The AI overlay is guarded by a single owner value: one owner may hold
 * it at a time, another may take it over, and only the current owner can release it. AI beautify
 * editor loads are numbered by a rising counter, so a late asynchronous load can tell that it is
 * stale and cannot restore the native canvas twice. The AI capsule commands run as async void
 * handlers that catch and log their own failures, and the revert path asks for confirmation before
 * it runs a discard-then-revert workflow.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Impl.AiBeautify;
using Brireria.Bll.Interface.AiBeautify;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Brireria.Core.Program.JtProgram;
using Brireria.Core.ProgramImport.Model;
using Brireria.UI.Cloud.AIAgent;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        private bool _skipBottomTabReset;
        private IConfirmationDialogService _dialogService;



        private bool _isRulesChanging;
        private bool _isDurationChanging;
        private bool _isRepeatCountChanging;
        private bool _isSceneInitializing;

        // 批量发布进行中：压制"发布成功后弹出关联节目提示"，避免每个 publisher
        // 状态回调都把关联节目清掉并重新查一遍。批量结束后由 RefreshAfterBatchPublish 触发一次刷新。
        private bool _suppressDeviceRelatedProgramOnSave;

        /// <summary>
        /// 设备模式
        /// </summary>
        private DeviceModel _deviceModel;

        /// <summary>
        /// 设备模式
        /// </summary>
        protected DeviceModel DeviceModel => _deviceModel;

        /// <summary>
        /// 编辑器已有设备：发布与局部更新按钮此时才可用
        /// </summary>
        public bool HasDeviceModel => _deviceModel != null;

        #region 埋点上报

        /// <summary>
        /// 节目管理埋点事件上报
        /// 存储类型固定为本地编辑
        /// </summary>
        /// <param name="operationType">业务语义：新增/编辑/删除</param>
        /// <param name="programName">节目名称</param>
        /// <param name="success">操作是否成功</param>
        /// <param name="reason">失败原因，成功时传空</param>
        private void TrackProgramManagement(ProgramManagementOperationType operationType, string programName, bool success, string reason = "")
        {
            // 本地编辑的操作变更数据上传=0
            string terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.LocalEdit);

            // The returned task is discarded on purpose, so tracking never blocks the caller. The
            // properties are built inside a delegate handed to the tracking manager. Trigger type
            // is fixed to manual and source type to file import, whatever operation is reported.
            _ = TrackingPointManager.Instance.TryTrackProgramManagement(
                    operationType,
                    () => new ProgramManagementProperties(
                        operationType.ToDataString(),
                        programName,
                        terminalType,
                        success,
                        reason,
                        OperationTypeConverter.ToTriggerTypeString(TriggerType.Manual),
                        OperationTypeConverter.ToSourceTypeString(SourceType.FileImport)));
        }

        #endregion

        #region Property
        /// <summary>
        /// 背景音乐拖放处理器
        /// </summary>
        public DropHandler<AudioDetail> BkMusicDropHandler { get; set; }

        /// <summary>
        /// 组件拖放处理器
        /// </summary>
        public DropHandler<WidgetData> WidgetDropHandler { get; set; }

        /// <summary>
        /// 节目播放清单
        /// </summary>
        private PlayListData playListModel;

        /// <summary>
        /// 正在导入中
        /// </summary>
        private bool _importing;



        /// <summary>
        /// 从设备导入节目的任务
        /// </summary>
        private ProgramImportFromDeviceTask _importTask;


        /// <summary>
        /// Marked volatile so that a read on one thread sees the latest write made on another
        /// thread, without taking a lock.
        /// </summary>
        private volatile bool IsUpdating;

        /// <summary>
        /// 滑块拖拽标识
        /// </summary>
        private volatile bool IsDruging;



        /// <summary>
        /// 当前选中的布局容器
        /// </summary>
        private WidgetContainerData containerSelected;

        /// <summary>
        /// 选中的场景节点
        /// </summary>
        private SceneData _selectedSceneListItem;



        /// <summary>
        /// 窗口设置
        /// </summary>
        private WidContainerSettingControlViewModel _widContainerSettingControlViewModel;

        /// <summary>
        /// 组件设置
        /// </summary>
        private WidgetData _selectedWidget;

        /// <summary>
        /// 是否含有用户自定义布局
        /// </summary>
        private bool _isUserCustomerLayout;

        /// <summary>
        /// 是否显示没有添加任何组件到容器
        /// </summary>
        private bool _isShowNoWid;

        private UserControl _currentControl;
        private bool _mediumImportVisibility;
        private bool _noFindMediumVisibility;
        private bool _canvasPanelVisibility;
        private bool _mediumHeaderVisibility;

        /// <summary>
        /// Positions of the layout and media tabs in the bottom TabControl; they are written
        /// straight into SelectedTabIndex.
        /// </summary>
        private const int LayoutTabIndex = 0;
        private const int MediaTabIndex = 1;
        /// <summary>
        /// Asks the view first. If the view has not set the resolver, or the resolver returns null
        /// because both tabs are hidden, the state-based fallback decides instead.
        /// </summary>
        private int DefaultBottomTabIndex =>
            ResolveFirstVisibleBottomTabIndex?.Invoke() ?? FallbackDefaultBottomTabIndex;

        /// <summary>
        /// 由 View 在 DataLoaded 后绑定真实 TabControl；返回 null 表示当前两个 TabItem 均不可见。
        /// ViewModel 只保存状态和命令，不保存该 View 元素的强引用，避免 DataContext / 内存泄漏边界变差。
        /// </summary>
        internal Func<int?> ResolveFirstVisibleBottomTabIndex { get; set; }

        /// <summary>
        /// Chosen from view-model state alone: the media tab whenever the AI beautify panel is open
        /// or the current page is already beautified; otherwise the media tab for JT programs and
        /// the layout tab for all others.
        /// </summary>
        private int FallbackDefaultBottomTabIndex
        {
            get
            {
                if (IsAiBeautifyEditorPanelMode || IsCurrentPageAiBeautifyReady())
                {
                    return MediaTabIndex;
                }

                return IsJtProgram == true ? MediaTabIndex : LayoutTabIndex;
            }
        }

        /// <summary>
        /// Writes the resolved default index through SelectedTabIndex, so the usual tab-change
        /// handling runs as for a user click.
        /// </summary>
        private void SelectDefaultBottomTab()
        {
            SelectedTabIndex = DefaultBottomTabIndex;
        }

        /// <summary>
        /// 自定义布局边框集合
        /// </summary>
        private ObservableCollection<LayoutBorderModel> customLayoutBorders;



        /// <summary>
        /// 外部传入场景节点切换业务处理
        /// </summary>
        private Action _sceneDataChanged;

        /// <summary>
        /// 外部传入场景节点切换背景色业务处理
        /// </summary>
        private Action _sceneDataQtChanged;

        /// <summary>
        /// 当前场景节点索引
        /// </summary>
        private int _selectSceneIndex;
        /// <summary>
        /// Counter paired with the flag below; both are left for the program-switch loading logic
        /// to use.
        /// </summary>
        private int _programLoadSequence;
        private bool _programSwitchLoadInProgress;

        private const int LayoutPresetAddWindow = 0;
        private int _selectedTabIndex;
        private int _selectedPropertySettingIndex;
        private ICommand tabSelectionChangedCommand;
        private ICommand publishCommand;
        private ICommand batchPublishCommand;

        /// <summary>
        /// 不支持的媒体文件处理
        /// </summary>
        public Action NoSupportMediaFileAction { get; set; }

        /// <summary>
        /// 弹窗发布
        /// </summary>
        public Action PopupPublishAction { get; set; }

        /// <summary>
        /// 页面截图
        /// </summary>
        public Action<String> ScenePageScreenShotAction { get; set; }

        /// <summary>
        /// 自定义布局容器 widgetChanged事件回调
        /// </summary>
        public Action<ObservableCollection<WidgetContainerData>> OnWidgetChangedCallback { get; set; }
        public Action MediaAddedToScreenAction { get; set; }

        public Func<object, Task> AiBeautifyComponentAddAsync { get; set; }

        public Action<bool> AiBeautifyEditorPanelModeChanged { get; set; }

        /// <summary>
        /// 登录
        /// </summary>
        public Action LoginAction { get; set; }

        /// <summary>
        /// 设备切换时通知 AI 水印预览
        /// </summary>
        public event Action DeviceChangedForAiWatermarkPreview;

        /// <summary>
        /// 清理关联节目
        /// </summary>
        public Action ClearRelatedProgramsAction { get; set; }

        /// <summary>
        /// 关联节目置顶操作
        /// </summary>
        public Action<string> TopSelectedRelatedProgramAction { get; set; }

        /// <summary>
        /// 是否已加载
        /// </summary>
        public bool IsLoaded { get; set; }


        /// <summary>
        /// 节目发布按钮是否可用
        /// </summary>
        bool _isPublishButtonEnabled = true;

        /// <summary>
        /// 节目发布按钮是否可用
        /// </summary>
        public bool IsPublishButtonEnabled
        {
            get { return _isPublishButtonEnabled; }
            set { SetProperty(ref _isPublishButtonEnabled, value); }
        }

        /// <summary>
        /// 批量发布按钮是否可用（独立控制，默认为 false）
        /// </summary>
        bool _isBatchPublishButtonEnabled = false;

        /// <summary>
        /// 批量发布按钮是否可用
        /// </summary>
        public bool IsBatchPublishButtonEnabled
        {
            get { return _isBatchPublishButtonEnabled; }
            set { SetProperty(ref _isBatchPublishButtonEnabled, value); }
        }

        /// <summary>
        /// 是否允许清空界面编辑布局操作
        /// </summary>
        public bool ClearIsEnabled => SelectedSceneListItem?.Page.WidgetContainers.Count > 0;

        /// <summary>
        /// 任务发布中状态
        /// </summary>
        bool _isShowTaskRunning;

        /// <summary>
        /// 任务发布中状态
        /// </summary>
        public bool IsShowTaskRunning
        {
            get { return _isShowTaskRunning; }
            set
            {
                // SetProperty returns false when the value is unchanged, so the dependent
                // notifications below go out only on a real change.
                if (SetProperty(ref _isShowTaskRunning, value))
                {
                    // IsEditAreaLocked and all four AI entry flags read IsShowTaskRunning. Without
                    // this re-raise, the AI buttons would stay enabled while a publish is running.
                    RaisePropertyChanged(nameof(IsEditAreaLocked));
                    RaiseAiEntryEnableFlags();
                }
            }
        }

        /// <summary>
        /// 编辑区是否被锁定：发布进行中 / AI Overlay 占用画布。
        /// </summary>
        public bool IsEditAreaLocked => IsShowTaskRunning || _aiOverlayBusy;

        /// <summary>
        /// 发布进度
        /// </summary>
        int _publishProgress;

        /// <summary>
        /// 发布进度实际值
        /// </summary>
        public int PublishProgress
        {
            get { return _publishProgress; }
            set { SetProperty(ref _publishProgress, value); }
        }

        /// <summary>
        /// 已完成的发布任务数量
        /// </summary>
        int _completedCount;

        /// <summary>
        /// 已完成数量（用于显示和进度计算）
        /// </summary>
        public int CompletedCount
        {
            get { return _completedCount; }
            set { SetProperty(ref _completedCount, value); }
        }

        /// <summary>
        /// 发布任务总数
        /// </summary>
        int _taskCount;

        /// <summary>
        /// 任务总数
        /// </summary>
        public int TaskCount
        {
            get { return _taskCount; }
            set { SetProperty(ref _taskCount, value); }
        }

        /// <summary>
        /// 任务进度文本（如 "(5/10)"）
        /// </summary>
        public string TaskProgressText => _taskCount > 0 ? $"({_completedCount}/{_taskCount})" : string.Empty;

        /// <summary>
        /// 发布中文案；TaskCount 为 0 时不追加进度括号
        /// </summary>
        public string PublishRunningText
        {
            get
            {
                // The resource string carries a {0} placeholder for the progress suffix.
                var resourceText = ResourceDictionaryManager.GetResource("TaskCenter_PublishRunning_Static");
                // With TaskCount 10 and CompletedCount 3, the suffix "(3/10)" fills the
                // placeholder. When TaskCount is 0, TaskProgressText is empty and the placeholder
                // is removed, so no bare "{0}" reaches the UI.
                return !string.IsNullOrEmpty(TaskProgressText)
                    ? string.Format(resourceText, TaskProgressText)
                    : resourceText.Replace("{0}", string.Empty);
            }
        }

        /// <summary>
        /// 协议节目传输中提示语
        /// </summary>
        private string jtProtocolText;
        /// <summary>
        /// 协议节目传输中提示语
        /// </summary>
        public string JtProtocolText
        {
            get { return jtProtocolText; }
            set { SetProperty(ref jtProtocolText, value); }
        }
        /// <summary>
        /// 发布成功画面
        /// </summary>
        bool _isShowTaskSuccess;

        /// <summary>
        /// 发布态：成功
        /// </summary>
        public bool IsShowTaskSuccess
        {
            get { return _isShowTaskSuccess; }
            set { SetProperty(ref _isShowTaskSuccess, value); }
        }

        /// <summary>
        /// 发布失败画面
        /// </summary>
        bool _isShowTaskError;

        /// <summary>
        /// 发布态：失败
        /// </summary>
        public bool IsShowTaskError
        {
            get { return _isShowTaskError; }
            set { SetProperty(ref _isShowTaskError, value); }
        }

        /// <summary>
        /// 是否显示场景工具栏
        /// </summary>
        public bool IsShowSenceToolBar
        {
            get { return _isShowSenceToolBar; }
            set { SetProperty(ref _isShowSenceToolBar, value); }
        }

        /// <summary>
        /// 是否存在发布失败节目
        /// </summary>
        public bool IsExsitPublishError { get; set; }


        /// <summary>
        /// 发布态：倒计时
        /// </summary>
        int _countdown;

        /// <summary>
        /// 发布态：倒计时秒数
        /// </summary>
        public int Countdown
        {
            get { return _countdown; }
            set { SetProperty(ref _countdown, value); }
        }

        /// <summary>
        /// 发布态：“后”前面倒计时描述
        /// </summary>
        string _beforeCountdown;

        /// <summary>
        /// 发布态：“后”前面倒计时描述
        /// </summary>
        public string BeforeCountdown
        {
            get { return _beforeCountdown; }
            set { SetProperty(ref _beforeCountdown, value); }
        }

        /// <summary>
        /// 发布态：“后”后面倒计时描述
        /// </summary>
        string _afterCountdown;

        /// <summary>
        /// 发布态：“后”后面倒计时描述
        /// </summary>
        public string AfterCountdown
        {
            get { return _afterCountdown; }
            set { SetProperty(ref _afterCountdown, value); }
        }

        /// <summary>
        /// 自定义控件:文字编辑画面
        /// </summary>
        bool _isShowTextEdit;

        /// <summary>
        /// 呼出文字编辑界面
        /// </summary>
        public bool IsShowTextEdit
        {
            get { return _isShowTextEdit; }
            set
            {
                if (SetProperty(ref _isShowTextEdit, value))
                {
                    // IsNativeTextEditVisible is computed from this flag and from the AI panel
                    // mode, so a change to either one must re-raise it.
                    RaisePropertyChanged(nameof(IsNativeTextEditVisible));
                }
            }
        }

        /// <summary>
        /// The native text box stays hidden while the AI beautify editor panel is shown, even if
        /// IsShowTextEdit is true.
        /// </summary>
        public bool IsNativeTextEditVisible => IsShowTextEdit && !IsAiBeautifyEditorPanelMode;

        private double _conHeight;

        /// <summary>
        /// 自定义控件:文字编辑框
        /// </summary>
        public TextEditControl TextEdit { get; set; }

        private bool _textEditAiResizeSuppressHeld;

        /// <summary>
        /// 隐藏文字编辑框，并让编辑框退出当前组件。统一入口，避免 TextEdit 可见性与组件状态不同步。
        /// </summary>
        public void HideTextEdit()
        {
            // Hides the box before its callbacks are detached. The sequence is: hide, detach the
            // two AI-resize suppression callbacks, release the held suppression, then exit the
            // widget.
            IsShowTextEdit = false;

            if (TextEdit != null)
            {
                // Detaching these callbacks stops later text activity, or a pending debounce save,
                // from starting a new AI-resize suppression after the box is gone.
                TextEdit.AiResizeSuppressOnTextActivity = null;
                TextEdit.AiResizeSuppressAfterDebounceSave = null;
            }

            ReleaseTextEditAiResizeSuppress();
            // Null-conditional, because TextEdit is assigned from outside and may not exist yet.
            TextEdit?.ExitWidget();
        }

        private bool _isJtProgram;
        /// <summary>
        /// 是否为JT设备
        /// </summary>
        public bool IsJtProgram
        {
            get { return _isJtProgram; }
            set
            {
                // The preview DLL receives "JT" or "TB" on both branches. The changed branch also
                // refreshes the capsule mode and the generation FAB, which is hidden for JT
                // programs.
                if (SetProperty(ref _isJtProgram, value))
                {
                    RtPreviewDll.SetDeviceModel(value ? "JT" : "TB");
                    RefreshAiCapsuleMode();
                    RaisePropertyChanged(nameof(AiEntryFabVisibility));
                }
                else
                {
                    // 即便值未变化也同步一次，避免底层状态错乱
                    RtPreviewDll.SetDeviceModel(value ? "JT" : "TB");
                }
            }
        }

        /// <summary>
        /// Overlay state: _aiOverlayBusy feeds IsEditAreaLocked, and _aiOverlayOwner is None while
        /// no feature holds the overlay. The capsule starts in BeautifyOnly, so the beautify button
        /// is visible before any page state is read.
        /// </summary>
        private bool _aiOverlayBusy;
        private AiOverlayOwner _aiOverlayOwner = AiOverlayOwner.None;
        private AiCapsuleMode _aiCapsuleMode = AiCapsuleMode.BeautifyOnly;
        private bool _restoreNativeCanvasPending;

        private bool _isAiBeautifiedCanvas;

        /// <summary>
        /// 当前编辑区是否正显示 AI 美化的产物。
        /// </summary>
        public bool IsAiBeautifiedCanvas
        {
            get { return _isAiBeautifiedCanvas; }
            private set
            {
                // The generate entry is disabled while the canvas shows a beautified result, so it
                // must be re-raised here.
                if (SetProperty(ref _isAiBeautifiedCanvas, value))
                {
                    RaisePropertyChanged(nameof(IsAiEntryGenerateEnabled));
                }
            }
        }

        /// <summary>
        /// 重新计算 <see cref="IsAiBeautifiedCanvas"/>（可在加载工程、切页、保存后调用）
        /// </summary>
        public void RefreshAiBeautifiedCanvas()
        {
            // Uses the same readiness check as the bottom-tab fallback, so the tab choice and the
            // flag agree.
            var isAiBeautified = IsCurrentPageAiBeautifyReady();
            IsAiBeautifiedCanvas = isAiBeautified;

            var page = SelectedSceneListItem;
            // The page's picture-mode flag is written, and the duration recalculation call made,
            // only when the flag actually flips. Repeated refreshes on an unchanged page therefore
            // do no extra work.
            if (page != null && page.IsAiBeautifyPictureMode != isAiBeautified)
            {
                page.IsAiBeautifyPictureMode = isAiBeautified;
                Core.Program.Utils.RecalculatePageDurationCalcOnly(page, ProgramType.IsJtProgram());
            }
        }

        private bool _isAiBeautifyEditorPanelMode;
        /// <summary>
        /// Load attempts are numbered by this counter. The second field records the attempt that
        /// has already restored the native canvas, so each attempt can restore at most once.
        /// </summary>
        private long _aiBeautifyEditorLoadAttemptVersion;
        private long _nativeCanvasRestoredAttemptVersion;

        public bool IsAiBeautifyEditorPanelMode
        {
            get => _isAiBeautifyEditorPanelMode;
            private set
            {
                // On a real change: re-raise text-box visibility, tell the view through the
                // callback, then recompute the beautified flag. Entering panel mode also forces
                // the media tab; leaving it keeps the current tab.
                if (SetProperty(ref _isAiBeautifyEditorPanelMode, value))
                {
                    RaisePropertyChanged(nameof(IsNativeTextEditVisible));
                    AiBeautifyEditorPanelModeChanged?.Invoke(value);
                    RefreshAiBeautifiedCanvas();

                    if (value)
                    {
                        SelectedTabIndex = MediaTabIndex;
                    }
                }
            }
        }

        public void SetAiBeautifyEditorPanelMode(bool value)
        {
            IsAiBeautifyEditorPanelMode = value;
        }

        /// <summary>
        /// Static, and run through TaskAsyncHelper so the caller does not wait. If AiStatusFeed is
        /// null, the call is skipped without error.
        /// </summary>
        public static void MarkAiBeautifyPageViewed(string playListUuid, string pageUuid)
        {
            TaskAsyncHelper.RunAsync(
                () =>
                {
                    AiBeautifyServices.AiStatusFeed?.MarkAiPageViewed(playListUuid, pageUuid);
                },
                null,
                null);
        }

        public void MarkRestoreNativeCanvasPending()
        {
            _restoreNativeCanvasPending = true;
        }

        /// <summary>
        /// Pre-increment: the first attempt gets 1, and starting a new attempt makes every earlier
        /// number stale.
        /// </summary>
        public long BeginAiBeautifyEditorLoadAttempt()
        {
            return ++_aiBeautifyEditorLoadAttemptVersion;
        }

        public bool IsCurrentAiBeautifyEditorLoadAttempt(long attemptVersion)
        {
            return attemptVersion == _aiBeautifyEditorLoadAttemptVersion;
        }

        /// <summary>
        /// Restores only for the newest attempt, and only once. Example: attempts 1 and 2 have
        /// started; TryRestoreNativeCanvas(1) returns false because 2 is current;
        /// TryRestoreNativeCanvas(2) returns true and leaves panel mode; a second call with 2
        /// returns false.
        /// </summary>
        public bool TryRestoreNativeCanvas(long attemptVersion)
        {
            if (!IsCurrentAiBeautifyEditorLoadAttempt(attemptVersion) ||
                _nativeCanvasRestoredAttemptVersion == attemptVersion)
            {
                return false;
            }

            _nativeCanvasRestoredAttemptVersion = attemptVersion;
            SetAiBeautifyEditorPanelMode(false);
            return true;
        }

        /// <summary>
        /// Bumps the counter so every outstanding attempt becomes stale, and marks the new number
        /// as already restored. As a result, TryRestoreNativeCanvas fails even for the returned
        /// version, and panel mode is left here directly.
        /// </summary>
        public long InvalidateAiBeautifyEditorLoadAttempts()
        {
            var version = ++_aiBeautifyEditorLoadAttemptVersion;
            _nativeCanvasRestoredAttemptVersion = version;
            SetAiBeautifyEditorPanelMode(false);
            return version;
        }

        /// <summary>
        /// Async hooks assigned by the host. Each may be null; DiscardHtmlEditorAsync is passed
        /// unchanged into the revert workflow below.
        /// </summary>
        public Func<AiBeautifyTaskProgressEvent, CancellationToken, Task> AiBeautifyReadyAsync { get; set; }

        public Func<HtmlEditorPersistReason, CancellationToken, Task<HtmlEditorPersistResult>>
            PersistHtmlEditorAsync
        { get; set; }

        public Func<bool> IsHtmlEditorDirtyFunc { get; set; }

        public Func<PageInfo, CancellationToken, Task> AiBeautifyPageActivatedAsync { get; set; }

        public Func<CancellationToken, Task<bool>> DiscardHtmlEditorAsync { get; set; }

        public Action AiCapsuleModeChanged { get; set; }

        public Action AiOverlayMountRequested { get; set; }

        #region IAiOverlayHost

        public AiOverlayOwner OverlayOwner => _aiOverlayOwner;

        /// <summary>
        /// A None owner is rejected. The call succeeds when the overlay is free or already held by
        /// the same owner, so it is re-entrant for that owner, and fails when another owner holds
        /// it. It changes only ownership, not the busy state or the visual.
        /// </summary>
        public bool TryBeginOverlay(AiOverlayOwner owner)
        {
            if (owner == AiOverlayOwner.None)
            {
                return false;
            }

            if (_aiOverlayOwner != AiOverlayOwner.None && _aiOverlayOwner != owner)
            {
                return false;
            }

            _aiOverlayOwner = owner;
            return true;
        }

        /// <summary>
        /// Unlike TryBeginOverlay, this takes ownership even from another owner, logging the
        /// handover. Only None is rejected.
        /// </summary>
        public bool PreemptOverlay(AiOverlayOwner owner)
        {
            if (owner == AiOverlayOwner.None)
            {
                return false;
            }

            if (_aiOverlayOwner != AiOverlayOwner.None && _aiOverlayOwner != owner)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify,
                    $"【AiBeautify】Overlay 从 {_aiOverlayOwner} 交给 {owner}，准备期间盖住编辑区");
            }

            _aiOverlayOwner = owner;
            return true;
        }

        public void EndOverlay(AiOverlayOwner owner)
        {
            // A call from anyone other than the current owner is ignored. An owner that was
            // preempted and finishes late therefore cannot tear down the new owner's overlay.
            if (_aiOverlayOwner != owner)
            {
                return;
            }

            _aiOverlayOwner = AiOverlayOwner.None;
            // 释放时一并清零计时并复位 Mode，避免下次弹出残留旧时间或旧视图
            AiOverlayState.Mode = AiOverlayMode.Hidden;
            // The elapsed clock is reset together with Hidden mode, so the next owner starts from
            // zero.
            AiOverlayState.ResetElapsedClock();
            SetAiOverlayBusy(false);
        }

        /// <summary>
        /// Clears only the visual and the busy lock; ownership is kept, so the owner must still
        /// call EndOverlay.
        /// </summary>
        public void HideOverlayVisual()
        {
            AiOverlayState.Mode = AiOverlayMode.Hidden;
            SetAiOverlayBusy(false);
        }

        /// <summary>
        /// 内部美化 Hide 专用：当 Overlay 归属 Resize（AiResize 正在推理）时不隐藏，
        /// 避免覆盖 AiResize 自己的进度显示。
        /// </summary>
        private void HideBeautifyOverlayVisual()
        {
            // While AI resize owns the overlay, beautify must not hide it, or resize's own
            // progress display would disappear.
            if (_aiOverlayOwner == AiOverlayOwner.Resize)
            {
                NLogHelper.LogDebug(LogModuleType.AiBeautify,
                    "【AiBeautify】Hide visual skipped: overlay owned by Resize (AiResize in flight)");
                return;
            }

            HideOverlayVisual();
        }

        public void RequestOverlayMount()
        {
            // Only logs a warning when no view has subscribed; the null-conditional invoke below
            // then does nothing.
            if (AiOverlayMountRequested == null)
            {
                NLogHelper.LogWarn(LogModuleType.AiBeautify,
                    "【AiBeautify】Overlay mount requested but no view subscriber (AiOverlayMountRequested=null)");
            }

            AiOverlayMountRequested?.Invoke();
        }

        public void SetOverlayBusy(bool busy)
        {
            SetAiOverlayBusy(busy);
        }

        #endregion IAiOverlayHost

        /// <summary>
        /// The AI capsule mode.
        ///
        /// 变化时一并通知美化/回原稿/重新美化按钮显隐、调整按钮边距及 AI 入口可用状态。
        /// </summary>
        public AiCapsuleMode AiCapsuleMode
        {
            get => _aiCapsuleMode;
            private set
            {
                // Returns early when the mode is unchanged, so the dependent notifications and
                // AiCapsuleModeChanged fire once per real change.
                if (!SetProperty(ref _aiCapsuleMode, value))
                {
                    return;
                }

                RaisePropertyChanged(nameof(AiCapsuleBeautifyButtonVisibility));
                RaisePropertyChanged(nameof(AiCapsuleRevertButtonVisibility));
                RaisePropertyChanged(nameof(AiCapsuleRebeautifyButtonVisibility));
                RaisePropertyChanged(nameof(AiResizeCapsuleButtonMargin));
                RaiseAiEntryEnableFlags();
                AiCapsuleModeChanged?.Invoke();
            }
        }

        /// <summary>
        /// The four entry properties are computed from IsJtProgram, IsAiBeautifiedCanvas,
        /// IsEditAreaLocked, AiCapsuleMode and AiResize.IsButtonVisible. Any setter that changes
        /// one of these calls this method.
        /// </summary>
        private void RaiseAiEntryEnableFlags()
        {
            RaisePropertyChanged(nameof(AiEntryFabVisibility));
            RaisePropertyChanged(nameof(IsAiEntryGenerateEnabled));
            RaisePropertyChanged(nameof(IsAiEntryBeautifyEnabled));
            RaisePropertyChanged(nameof(IsAiEntryResizeEnabled));
        }

        /// <summary>
        /// BeautifyOnly shows only the beautify button, and RevertAndRebeautify shows the revert
        /// and rebeautify pair. Any other mode, None included, hides all three.
        /// </summary>
        public Visibility AiCapsuleBeautifyButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.BeautifyOnly ? Visibility.Visible : Visibility.Collapsed;

        public Visibility AiCapsuleRevertButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.RevertAndRebeautify ? Visibility.Visible : Visibility.Collapsed;

        public Visibility AiCapsuleRebeautifyButtonVisibility =>
            AiCapsuleMode == AiCapsuleMode.RevertAndRebeautify ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Follows AiResize.IsButtonVisible alone; the capsule mode has no effect on it.
        /// </summary>
        public Visibility AiResizeCapsuleButtonVisibility =>
            AiResize.IsButtonVisible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// 调整按钮右边距：调整按钮可见且 AiCapsuleMode != None 时留 24，否则不留距。
        /// </summary>
        public Thickness AiResizeCapsuleButtonMargin =>
            AiResize.IsButtonVisible && AiCapsuleMode != AiCapsuleMode.None
                ? new Thickness(0, 0, 24, 0)
                : new Thickness(0);

        /// <summary>
        /// 调整按钮命令：转发到内部 <see cref="AiResize"/>。
        /// </summary>
        public ICommand AiResizeCapsuleCommand => AiResize.RunCommand;

        /// <summary>AI Generation FAB：协议节目下隐藏。</summary>
        public Visibility AiEntryFabVisibility =>
            IsJtProgram ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// 生成入口：当前页未美化且编辑区未锁定时可用。
        /// </summary>
        public bool IsAiEntryGenerateEnabled =>
            !IsAiBeautifiedCanvas && !IsEditAreaLocked;

        /// <summary>
        /// 美化入口：仅在 <see cref="AiCapsuleMode.BeautifyOnly"/> 下且编辑区未锁定时可用。
        /// </summary>
        public bool IsAiEntryBeautifyEnabled =>
            AiCapsuleMode == AiCapsuleMode.BeautifyOnly && !IsEditAreaLocked;

        /// <summary>
        /// 调整入口：调整按钮可见且编辑区未锁定时可用。
        /// </summary>
        public bool IsAiEntryResizeEnabled =>
            AiResize.IsButtonVisible && !IsEditAreaLocked;

        private ICommand _aiBeautifyEntryCommand;
        private ICommand _aiBeautifyRevertCommand;
        private ICommand _aiBeautifyRebeautifyCommand;
        private AiBeautifyEntry _aiBeautifyEntry;

        /// <summary>
        /// 美化入口命令
        /// </summary>
        public ICommand AiBeautifyEntryCommand => _aiBeautifyEntryCommand
            ?? (_aiBeautifyEntryCommand = new DelegateCommand<object>(_ => OnAiBeautifyEntry()));
        /// <summary>
        /// Each command is created on first read and cached in its field, so repeated bindings
        /// receive the same instance.
        /// </summary>
        public ICommand AiBeautifyRevertCommand => _aiBeautifyRevertCommand
            ?? (_aiBeautifyRevertCommand = new DelegateCommand<object>(_ => OnAiBeautifyRevert()));
        public ICommand AiBeautifyRebeautifyCommand => _aiBeautifyRebeautifyCommand
            ?? (_aiBeautifyRebeautifyCommand = new DelegateCommand<object>(_ => OnAiBeautifyRebeautify()));

        private Helper.MediumDragHandler _mediumDragHandler;
        #endregion
        #region Jt Program

        private const string Jt_Protocol_Separator = "\r\n"; // 换行
        private JtProgram _jtProgram;
        private string _JtProgramProtocol;

        #endregion



        /// <summary>
        /// 媒体拖放处理
        /// </summary>
        MediumDropHandler mediumDropHandler;

        private bool _isHDMIInSupport;
        private bool _isEnvironmentMediaSupport;
        private ProgramType _programType;
        private ICommand _durationChangedCommand;
        private bool _deferredVmInitCompleted;
        private const int MaxRetry = 100;
        private DispatcherTimer _timer;
        private bool _isSuperWideProgram;
        private bool _isSupportPageDuration;
        private DateTime _datePickerTime;
        private ICommand _CancelCommand;
        private ICommand _againImportCommand;
        private ICommand _deleteCommand;
        private ICommand _publishingTaskCenterClickCommand;
        private ICommand _publisherrorTaskCenterClickCommand;
        private ICommand _toolbarCommand;
        private DelegateCommand<object> _programPreviewCommand;
        private bool _isPreviewLoading;
        private bool _isJT;
        private ICommand _partialUpdateCommand;
        private bool _isShowResolutionTip;
        private MemberValue _borderTypeSelected;
        private MemberValue _borderStylesSelected;
        private MemberValue _patternStylesSelected;
        private bool _isAntiClockWise;
        private bool _isHasBorder;
        private bool _isHasBorderColor;
        private AiAgentWindow aiAgentWindow;
        private bool _isOpeningAiAgentWindow;
        private TipsMessageWindow _tipsMessageWindow;
        private CancellationTokenSource _aiDownloadCts;
        private TaskCompletionSource<string> _aiDownloadTcs;
        private int _aiDownloadGeneration;

        /// <summary>
        /// async void because it is a command handler. The try/catch logs failures instead of
        /// letting them escape to the dispatcher, and ConfigureAwait(true) resumes on the UI
        /// thread.
        /// </summary>
        private async void OnAiBeautifyEntry()
        {
            try
            {
                await EnsureAiBeautifyEntry().RunAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】PlayListEdit 美化入口执行失败", ex);
            }
        }

        /// <summary>
        /// Same pattern as OnAiBeautifyEntry, but calls the rebeautify path of the same entry
        /// object.
        /// </summary>
        private async void OnAiBeautifyRebeautify()
        {
            try
            {
                await EnsureAiBeautifyEntry().RunRebeautifyAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】OnAiBeautifyRebeautify failed", ex);
            }
        }

        private void OnAiBeautifyRevert()
        {
            // Both identifiers are captured before the confirmation dialog opens. The confirmed
            // callback then reverts the page that was selected at click time, even if the
            // selection changes while the dialog is showing.
            var playListUuid = playListModel?.Uuid;
            var pageUuid = SelectedSceneListItem?.Uuid;

            // Skips when there is no play list, when its UUID is blank, or when no page is
            // selected or the selected page has no UUID.
            if (string.IsNullOrWhiteSpace(playListUuid) || pageUuid == null)
            {
                NLogHelper.LogInfo(LogModuleType.AiBeautify, "【AiBeautify】PlayListEdit Revert skipped: no context");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】PlayListEdit Revert confirm pl={playListUuid} page={pageUuid}");
            // The revert runs only from the confirmation callback; if the user declines, nothing
            // changes.
            EnsureAiBeautifyEntry().ErrorPresenter.ConfirmRevert(() =>
            {
                OnAiBeautifyRevertConfirmed(playListUuid, pageUuid.Value.ToString());
            });
        }

        private async void OnAiBeautifyRevertConfirmed(string playListUuid, string pageUuid)
        {
            try
            {
                // The workflow receives the HTML-editor discard hook and the revert action. It
                // runs with CancellationToken.None, so once confirmed it cannot be cancelled.
                var reverted = await AiBeautifyRevertWorkflow.ExecuteAsync(
                    DiscardHtmlEditorAsync,
                    () => AiBeautifyServices.PageCommand?.RevertToOriginal(playListUuid, pageUuid),
                    CancellationToken.None).ConfigureAwait(true);
                // A false result means the workflow did not revert, so the overlay, capsule and
                // canvas state are left as they were.
                if (!reverted)
                {
                    return;
                }

                // After a successful revert: hide the overlay, recompute the capsule mode, then
                // recompute the beautified flag, so the buttons and entry flags match the restored
                // original page.
                HideAiOverlay();
                RefreshAiCapsuleMode();
                RefreshAiBeautifiedCanvas();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AiBeautify, "【AiBeautify】PlayListEdit 回原稿失败", ex);
                // Any exception is logged and then shown to the user as the beautify-failure error
                // message.
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("AiBeautify_Overlay_FailBeautify"),
                    ResultType.Error,
                    3);
            }
        }

    }
}
