/*
 * Loads published cloud templates page by page into a card list and applies a chosen template to
 * the current scene of the canvas host's play list. A reload starts in ScheduleReload, which
 * clears a shown list, waits a 300 ms debounce and then runs ReloadAsync; that calls
 * FetchAlignedPagesAsync, which calls FetchOnePageAsync once per page until the aligner says no
 * further page is needed for the current column count. Paging state (_page, _hasMore),
 * cancellation sources and the two generation counters are shared by these steps. Results from a
 * superseded load or apply are dropped by comparing a captured generation with the current one.
 * After a successful load, the orientation, language and region are recorded so that OnActivated
 * and the event handlers can skip reloads when nothing relevant changed. The first load waits
 * until a canvas host with a positive width and height is present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Config;
using Config.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.BLL.Cloud.Template;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Adapter;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.View.Dialog;

namespace Brireria.UI.Program.ViewModel.BottomTab
{
    /// <summary>
    /// 模版列表。
    /// 状态：空闲 → 加载中 → 有列表 ⇄ 加载更多 ⇄ 已滚动到底 | 空数据
    /// 列宽 w=68/160；行高 h=120/90，100×100；列间距 24；侧边边距 12
    /// </summary>
    public sealed class TemplateListControlViewModel : ViewModelBase
    {
        #region 布局常量

        /// <summary>竖版卡片宽度</summary>
        public const double PortraitCardWidth = 68d;

        /// <summary>
        /// Card height paired with PortraitCardWidth in the portrait layout.
        /// </summary>
        public const double PortraitCardHeight = 120d;

        /// <summary>横版主列宽</summary>
        public const double LandscapeCardWidth = 160d;

        /// <summary>
        /// Card height paired with LandscapeCardWidth in the landscape layout.
        /// </summary>
        public const double LandscapeCardHeight = 90d;

        /// <summary>正方形 100×100</summary>
        public const double SquareCardSize = 100d;

        /// <summary>ItemsControl 横向 / WrapPanel 每行条目外边距左右总和（12+12）</summary>
        public const double ItemGap = 24d;

        /// <summary>列表内容最左/最右边距 12</summary>
        public const double ItemSideMargin = 12d;

        /// <summary>横版操作按钮横向间距 24</summary>
        public const double LandscapeActionButtonSpacing = 24d;

        /// <summary>竖版操作按钮纵向间距 / 正方形操作按钮横向间距 16</summary>
        public const double CompactActionButtonSpacing = 16d;

        /// <summary>列表内边距：四边各 5</summary>
        public static readonly System.Windows.Thickness DefaultListPadding = new System.Windows.Thickness(5, 5, 5, 5);

        /// <summary>每条条目的外边距：四边各 12</summary>
        public static readonly System.Windows.Thickness DefaultItemMargin = new System.Windows.Thickness(12);

        #endregion

        /// <summary>
        /// Serves both the list pages and template application; fixed at construction and never
        /// null.
        /// </summary>
        private readonly ITemplateService _templateService;
        /// <summary>
        /// Set through CanvasHost; supplies the canvas size, play list and scene index, and is
        /// cleared by OnUnloaded.
        /// </summary>
        private IPlayListCanvasHost _canvasHost;
        /// <summary>
        /// Token shared by full reloads and load-more rounds; ReloadAsync always replaces it,
        /// LoadMoreAsync reuses it unless it is missing or cancelled.
        /// </summary>
        private CancellationTokenSource _loadCts;
        /// <summary>
        /// Pending debounce delay; ScheduleReload cancels the previous one so bursts of triggers
        /// collapse into one reload.
        /// </summary>
        private CancellationTokenSource _reloadDebounceCts;
        /// <summary>
        /// Timer that hides the no-more bubble after NoMoreHintDurationMs.
        /// </summary>
        private CancellationTokenSource _noMoreHintCts;
        private bool _isLoading;
        private double _viewportWidth;
        private bool _showLoginPrompt;
        private bool _showEmpty;
        private bool _showLoadFailed;
        private bool _showNoMore;
        private bool _showList;
        /// <summary>
        /// True once a non-cancelled ReloadAsync has finished; ScheduleReload resets it, and
        /// OnActivated and InvalidateListByQueryFactor read it.
        /// </summary>
        private bool _hasCompletedLoad;
        /// <summary>
        /// Set when OnActivated finds no usable canvas size; TryFlushDeferredLoad consumes it once
        /// the size arrives.
        /// </summary>
        private bool _deferredLoadPending;
        private ICommand _previewTemplateCommand;
        private ICommand _applyTemplateCommand;
        private ICommand _refreshCommand;
        /// <summary>
        /// Incremented by every reset fetch; fetch loops and their UI callbacks compare a captured
        /// value with it, so a stale round neither adds items nor clears IsLoading.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// Incremented by every apply; progress reports, results and window closing from an older
        /// apply are ignored once a newer one starts.
        /// </summary>
        private int _applyGeneration;
        private CancellationTokenSource _applyCts;
        /// <summary>
        /// Progress window of the current apply; created and closed only inside dispatcher calls.
        /// </summary>
        private TipsMessageWindow _applyProgressWindow;

        /// <summary>「已滚动到底」气泡停留时长（毫秒）</summary>
        private const int NoMoreHintDurationMs = 3000;

        /// <summary>事件驱动刷新防抖（合并切横竖屏+语言+账号等连续变化）</summary>
        private static readonly TimeSpan ReloadDebounce = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// Uses a new TemplateService when no service is passed in.
        /// </summary>
        public TemplateListControlViewModel()
            : this(new TemplateService())
        {
        }

        public TemplateListControlViewModel(ITemplateService templateService)
        {
            // A null service fails fast here, so later code never checks it.
            _templateService = templateService ?? throw new ArgumentNullException(nameof(templateService));
            Items = new ObservableCollection<TemplateItemViewModel>();
            // Starts in the landscape layout so card sizes are valid for binding before any canvas
            // host is set.
            ApplyOrientationLayout("landscape");
            // Subscribes to language and cloud-user changes at once; OnUnloaded removes these
            // handlers and OnActivated adds them again.
            SubscribeListQueryFactorEvents();
        }

        /// <summary>首次加载/当前 generation 完成一轮加载（供 View 触发自动补页等）。</summary>
        public event EventHandler LoadCycleCompleted;

        /// <summary>防抖后正式开始换代刷新（列表被清空、进入加载中）；View 可在此锁定缩限高度避免跳动。</summary>
        public event EventHandler ListReloadStarted;

        /// <summary>
        /// Item ids are unique and never blank, because the merge in FetchAlignedPagesAsync skips
        /// blank and already present ids.
        /// </summary>
        public ObservableCollection<TemplateItemViewModel> Items { get; }

        /// <summary>模版卡片宽度（竖版/横版/正方形）。</summary>
        public double CardWidth
        {
            get => _cardWidth;
            // Setting the width alone does not notify ItemSlotWidth; ApplyOrientationLayout raises
            // that change after it sets all sizes.
            private set => SetProperty(ref _cardWidth, value);
        }

        /// <summary>模版卡片高度。</summary>
        public double CardHeight
        {
            get => _cardHeight;
            private set => SetProperty(ref _cardHeight, value);
        }

        /// <summary>
        /// ItemsControl 内边距｜四边各 5。
        /// </summary>
        public Thickness ListPadding => DefaultListPadding;

        /// <summary>
        /// 条目外边距｜四边各 12
        /// </summary>
        public Thickness ItemMargin => DefaultItemMargin;

        /// <summary>单列槽宽：卡片宽 + 左右各 12。</summary>
        public double ItemSlotWidth => CardWidth + ItemGap;

        /// <summary>
        /// 横版：操作按钮左右并排 | 竖版：上下排列
        /// </summary>
        public bool IsActionsHorizontal
        {
            get => _isActionsHorizontal;
            private set => SetProperty(ref _isActionsHorizontal, value);
        }

        /// <summary>
        /// 操作按钮间距：横版左边距 24；竖版上边距 16
        /// </summary>
        public Thickness ActionButtonGap
        {
            get => _actionButtonGap;
            private set => SetProperty(ref _actionButtonGap, value);
        }

        /// <summary>点击缩略图预览。</summary>
        public ICommand PreviewTemplateCommand => _previewTemplateCommand ?? (_previewTemplateCommand = new DelegateCommand<TemplateItemViewModel>(OnPreviewTemplate));

        /// <summary>点击「应用」。</summary>
        public ICommand ApplyTemplateCommand => _applyTemplateCommand ?? (_applyTemplateCommand = new DelegateCommand<TemplateItemViewModel>(OnApplyTemplate));

        /// <summary>刷新列表（账号切换等场景）。</summary>
        public ICommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand<object>(_ => ScheduleReload()));

        /// <summary>画布宿主（节目岛 PlayList 上下文容器）。</summary>
        public IPlayListCanvasHost CanvasHost
        {
            get => _canvasHost;
            set
            {
                // Assigning the same host again is a no-op, so its event is never subscribed
                // twice.
                if (ReferenceEquals(_canvasHost, value))
                {
                    return;
                }

                if (_canvasHost != null)
                {
                    // Detaches from the old host so its context changes no longer drive this list.
                    _canvasHost.PlayListContextChanged -= OnPlayListContextChanged;
                }

                _canvasHost = value;
                if (_canvasHost != null)
                {
                    _canvasHost.PlayListContextChanged += OnPlayListContextChanged;
                    // Brings the card layout and column count in line with the new host's canvas
                    // at once.
                    RefreshLayoutFromCanvas();
                    // If OnActivated postponed the first load for lack of a canvas size, this host
                    // may now supply one and start it.
                    TryFlushDeferredLoad("CanvasHost绑定");
                }

                RaisePropertyChanged(nameof(CanvasHost));
            }
        }

        /// <summary>
        /// Column count used for row alignment; it starts at 4 until RecalculateColumns first runs.
        /// </summary>
        public int ColumnsPerRow
        {
            get => _columnsPerRow;
            // The clamp is applied before comparison, so an estimate of 0 is stored as 1.
            private set => SetProperty(ref _columnsPerRow, Math.Max(1, value));
        }

        /// <summary>
        /// Loading, empty or not-logged-in text; set to empty while the list is shown.
        /// </summary>
        public string StatusMessage
        {
            get => _statusMessage;
            private set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// The five Show* flags are set together by ApplyUiState, which keeps login prompt, failure
        /// and empty state mutually exclusive.
        /// </summary>
        public bool ShowLoginPrompt
        {
            get => _showLoginPrompt;
            private set => SetProperty(ref _showLoginPrompt, value);
        }

        public bool ShowEmpty
        {
            get => _showEmpty;
            private set => SetProperty(ref _showEmpty, value);
        }

        public bool ShowLoadFailed
        {
            get => _showLoadFailed;
            private set => SetProperty(ref _showLoadFailed, value);
        }

        public bool ShowNoMore
        {
            get => _showNoMore;
            private set => SetProperty(ref _showNoMore, value);
        }

        public bool ShowList
        {
            get => _showList;
            private set => SetProperty(ref _showList, value);
        }

        /// <summary>
        /// Set true when a fetch round starts and cleared only by the finally block of the round
        /// whose generation is still current.
        /// </summary>
        public bool IsLoading
        {
            get => _isLoading;
            private set => SetProperty(ref _isLoading, value);
        }

        /// <summary>
        /// 宿主入口页回顶部后调用：刷新画布转向 + 必要时才重新选页。
        /// </summary>
        public void OnActivated()
        {
            // Handlers are added again because OnUnloaded removed them.
            SubscribeListQueryFactorEvents();
            RefreshLayoutFromCanvas();

            // Without a positive width and height the orientation can't be resolved, so the load
            // waits instead of fetching pages for the wrong orientation.
            if (!HasValidCanvasSize())
            {
                // The load is started later by the CanvasHost setter or OnPlayListContextChanged
                // through TryFlushDeferredLoad.
                _deferredLoadPending = true;
                NLogHelper.LogInfo(LogModuleType.Template, "模版列表：画布尺寸未就绪，推迟首次加载", nameof(OnActivated));
                return;
            }

            _deferredLoadPending = false;

            // 已有缓存结果且查询条件未变时，跳过重复请求。
            if (!HasListQueryKeyChanged() && _hasCompletedLoad)
            {
                return;
            }

            // Either no load has finished yet or the orientation, language or region differs from
            // the recorded key.
            ScheduleReload();
        }

        /// <summary>
        /// 视口宽度变化：重新估算每行列数；列数变化且当前行未填满时补一批。
        /// </summary>
        public void UpdateViewportWidth(double viewportWidth)
        {
            // Stored so that RecalculateColumns can reuse it after an orientation change.
            _viewportWidth = viewportWidth;
            int oldColumns = ColumnsPerRow;
            RecalculateColumns();

            // An unchanged column count needs neither re-alignment nor another page.
            if (ColumnsPerRow == oldColumns)
                return;

            // An extra page is requested only when items exist, the aligner reports that the new
            // column count leaves the rows needing another page while the server has more, and no
            // fetch is running.
            if (Items.Count > 0
                && TemplateListPaginationAligner.NeedsAnotherPage(Items.Count, ColumnsPerRow, _hasMore)
                && !IsLoading)
            {
                // Fire-and-forget; FetchAlignedPagesAsync catches and logs its own failures.
                _ = LoadMoreAsync();
            }
        }

        private void RecalculateColumns()
        {
            // 每条目占列宽 + 左右各12，按内容区宽度估算（不绑控件，避免转向后旧宽度卡 3 列）
            double contentWidth = _viewportWidth - DefaultListPadding.Left - DefaultListPadding.Right;
            int columns = TemplateListPaginationAligner.EstimateColumnsPerRow(contentWidth, ItemSlotWidth);

            ColumnsPerRow = columns;
        }

        /// <summary>根据当前画布宽高刷新横竖版布局（切回文件夹时确保转向正确）。</summary>
        public void RefreshLayoutFromCanvas()
        {
            // Without a host both values are 0.
            int width = _canvasHost?.CanvasWidth ?? 0;
            int height = _canvasHost?.CanvasHeight ?? 0;
            // Any result other than "portrait" or "square" produces the landscape layout in
            // ApplyOrientationLayout.
            string orientation = TemplateOrientationResolver.Resolve(width, height);

            ApplyOrientationLayout(orientation);
            // The slot width changes with orientation, for example 184 in landscape against 92 in
            // portrait, so the column count must be estimated again.
            RecalculateColumns();
        }

        private void ApplyOrientationLayout(string orientation)
        {
            // Kept for the preview dialog and for logging.
            _layoutOrientation = orientation;

            switch (orientation)
            {
                case "portrait":
                    CardWidth = PortraitCardWidth;
                    CardHeight = PortraitCardHeight;
                    IsActionsHorizontal = false;
                    // Portrait: narrow cards with the action buttons stacked and a 16 top gap.
                    ActionButtonGap = new Thickness(0, CompactActionButtonSpacing, 0, 0);
                    break;

                case "square":
                    CardWidth = SquareCardSize;
                    CardHeight = SquareCardSize;
                    IsActionsHorizontal = true;
                    // Square: 100×100 cards with the buttons side by side and a 16 left gap.
                    ActionButtonGap = new Thickness(CompactActionButtonSpacing, 0, 0, 0);
                    break;

                // Landscape and any unrecognised orientation string share this layout, with a 24
                // left gap.
                default:
                    CardWidth = LandscapeCardWidth;
                    CardHeight = LandscapeCardHeight;
                    IsActionsHorizontal = true;
                    ActionButtonGap = new Thickness(LandscapeActionButtonSpacing, 0, 0, 0);
                    break;
            }

            // ItemSlotWidth is computed from CardWidth and has no setter, so its change is raised
            // by hand.
            RaisePropertyChanged(nameof(ItemSlotWidth));
        }

        private void OnPreviewTemplate(TemplateItemViewModel item)
        {
            // Clicks without an item or id do nothing.
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Template, $"模版预览点击 id={item.Id}", nameof(OnPreviewTemplate));
            // The dialog receives a callback that applies the template with confirmOverwrite
            // false, so applying from the preview never shows the overwrite question.
            TemplatePreviewDialog.ShowPreview(
                item,
                _templateService,
                _canvasHost,
                _layoutOrientation,
                Application.Current?.MainWindow,
                pending => ApplyTemplateCore(pending, false));
        }

        /// <summary>
        /// async void because it is a command handler; ApplyTemplateCore catches its own
        /// exceptions.
        /// </summary>
        private async void OnApplyTemplate(TemplateItemViewModel item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            // ConfigureAwait(true) keeps the continuation on the calling UI context.
            await ApplyTemplateCore(item, true).ConfigureAwait(true);
        }

        private async Task ApplyTemplateCore(TemplateItemViewModel item, bool confirmOverwrite)
        {
            // The preview path enters here without passing OnApplyTemplate, so the id is checked
            // again.
            if (string.IsNullOrWhiteSpace(item.Id))
            {
                return;
            }

            // Without a host there is no play list to write to, so only a warning is shown.
            if (_canvasHost == null)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Template_Apply_Failed"), ResultType.Warning);
                return;
            }

            // Host values are copied before any await, so a host change during the download can't
            // move the target scene or size.
            var playList = _canvasHost.PlayList;
            int sceneIndex = _canvasHost.CurrentSceneIndex;
            int canvasWidth = _canvasHost.CanvasWidth;
            int canvasHeight = _canvasHost.CanvasHeight;

            // A missing play list or a non-positive canvas size is reported as an apply failure
            // without contacting the service.
            if (playList == null || canvasWidth <= 0 || canvasHeight <= 0)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Template_Apply_Failed"), ResultType.Warning);
                return;
            }

            // Only the apply button asks, and only when the current page already has content;
            // declining stops before any download.
            if (confirmOverwrite && _canvasHost.CurrentPageHasContent && !ConfirmOverwrite())
            {
                NLogHelper.LogInfo(LogModuleType.Template, $"模版应用取消（覆盖确认） id={item.Id}", nameof(ApplyTemplateCore));
                return;
            }

            // Cancels the previous apply's download and starts a new generation, so the old
            // apply's progress and results are ignored from here on.
            _applyCts?.Cancel();
            _applyCts?.Dispose();
            _applyCts = new CancellationTokenSource();
            int generation = Interlocked.Increment(ref _applyGeneration);
            var ct = _applyCts.Token;

            string downloadStatusText = ResourceDictionaryManager.GetResource("Template_Downloading");
            // Shows the window at 0 percent before the download; the first call creates the
            // window.
            ShowApplyProgress(0, downloadStatusText);
            try
            {
                // Reports from an older generation are dropped; accepted ones update the window
                // through the dispatcher.
                var progress = new Progress<TemplateApplyProgress>(p =>
                {
                    if (generation != Volatile.Read(ref _applyGeneration))
                    {
                        return;
                    }

                    var dispatcher = Application.Current?.Dispatcher;
                    dispatcher?.BeginInvoke(new Action(() => _applyProgressWindow?.UpdateProgress(p.Percent, downloadStatusText)));
                });

                var result = await _templateService
                    .ApplyTemplateAsync(item.Id, playList, sceneIndex, canvasWidth, canvasHeight, progress, ct)
                    .ConfigureAwait(true);

                // A newer apply owns the window now, so this one leaves the UI alone.
                if (generation != Volatile.Read(ref _applyGeneration))
                {
                    return;
                }

                // Cancelled and unsuccessful: the window closes quietly without a failure message.
                if (ct.IsCancellationRequested && !result.IsSuccess)
                {
                    CloseApplyProgress();
                    NLogHelper.LogInfo(LogModuleType.Template, $"模版下载已取消 id={item.Id}", nameof(ApplyTemplateCore));
                    return;
                }

                // On success the bar sits at 100 percent for 280 ms before closing so the
                // completion is visible.
                if (result.IsSuccess && !ct.IsCancellationRequested)
                {
                    ShowApplyProgress(100, downloadStatusText);
                    await Task.Delay(280).ConfigureAwait(true);
                    // The delay lets another apply start, so the generation is checked again.
                    if (generation != Volatile.Read(ref _applyGeneration))
                    {
                        return;
                    }
                }

                // Reached on success or on an uncancelled failure.
                CloseApplyProgress();

                if (result.IsSuccess)
                {
                    NLogHelper.LogInfo(LogModuleType.Template, $"模版应用成功 id={item.Id} sceneIndex={sceneIndex}", nameof(ApplyTemplateCore));
                    // An out-of-range scene index gives a null scene, and the design size is then
                    // reported as 0×0.
                    var scene = playList.SceneItems.Count > sceneIndex ? playList.SceneItems[sceneIndex] : null;
                    // Tells the host which scene changed, together with the scene's design size
                    // and the template JSON text returned by the service.
                    _canvasHost.NotifyTemplateApplied(
                        sceneIndex,
                        scene?.PolotnoDesignWidth ?? 0,
                        scene?.PolotnoDesignHeight ?? 0,
                        result.TemplatePolotnoJsonText);
                    // A failed canvas refresh is only logged; the apply still counts as
                    // successful.
                    try
                    {
                        await _canvasHost.RefreshCanvasIfCurrentAsync(sceneIndex).ConfigureAwait(true);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn(LogModuleType.Template, $"模版应用后刷画布失败: {ex.Message}", nameof(ApplyTemplateCore));
                    }
                }
                else
                {
                    // Service-reported failure: logged with its message and shown as a warning.
                    NLogHelper.LogWarn(LogModuleType.Template, $"模版应用失败 id={item.Id} err={result.ErrorMessage}", nameof(ApplyTemplateCore));
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                        ResultType.Warning);
                }
            }
            catch (OperationCanceledException)
            {
                // Only the current generation closes the window, so a cancelled older apply can't
                // close a newer apply's window.
                if (generation == Volatile.Read(ref _applyGeneration))
                {
                    CloseApplyProgress();
                    NLogHelper.LogInfo(LogModuleType.Template, $"模版应用已取消 id={item.Id}", nameof(ApplyTemplateCore));
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are reported only for the current generation, for the same
                // reason.
                if (generation == Volatile.Read(ref _applyGeneration))
                {
                    CloseApplyProgress();
                    NLogHelper.LogError(LogModuleType.Template, $"模版应用异常 id={item.Id}", ex, nameof(ApplyTemplateCore));
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Template_Apply_Failed"),
                        ResultType.Warning);
                }
            }
        }

        /// <summary>覆盖当前页时的确认：替换 / 取消（资源键 Template_Overwrite_*）。</summary>
        private static bool ConfirmOverwrite()
        {
            // Stays false if the dialog closes through neither callback or its DataContext is not
            // a DialogBoxViewModel, and false means cancel.
            var confirmed = false;
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.Question, ResourceDictionaryManager.GetResource("Template_Overwrite_Confirm"));
                vm.ContentTip = string.Empty;
                vm.TipsVisibility = Visibility.Visible;
                // The callbacks only set the flag; ShowDialog blocks until the dialog closes, so
                // the flag is final when it is returned.
                vm.ConfirmCallback = () => confirmed = true;
                vm.CancelCallback = () => confirmed = false;
                dialog.ShowDialog();
            }

            return confirmed;
        }

        private void ShowApplyProgress(int percent, string text)
        {
            // Invoke runs synchronously on the UI thread, so this works from any thread; without
            // an application nothing happens.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                if (_applyProgressWindow == null)
                {
                    // The modal window calls CancelApplyDownload when the user cancels.
                    var win = TipsMessageWindow.ShowModal(
                        Application.Current.MainWindow,
                        CancelApplyDownload);
                    // A window that is not visible is not stored, so the next call tries to create
                    // one again.
                    if (!win.IsVisible)
                    {
                        return;
                    }

                    _applyProgressWindow = win;
                }

                _applyProgressWindow.UpdateProgress(percent, text);
            });
        }

        private void CloseApplyProgress()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            dispatcher?.Invoke(() =>
            {
                try
                {
                    // Errors from closing are swallowed, and the field is cleared in any case so
                    // the next apply creates a fresh window.
                    _applyProgressWindow?.Close();
                }
                catch
                {
                    // ignore
                }
                _applyProgressWindow = null;
            });
        }

        private void CancelApplyDownload()
        {
            NLogHelper.LogInfo(LogModuleType.Template, "用户取消模版下载", nameof(CancelApplyDownload));
            try
            {
                // The source may already be disposed, because ApplyTemplateCore disposes the old
                // source when a newer apply starts.
                _applyCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // ignore
            }

            // The window closes at once; ApplyTemplateCore then observes the cancellation and
            // returns without showing a failure.
            CloseApplyProgress();
        }

        /// <summary>
        /// 滚动到底部附近：未登录不加载；已无更多时显示气泡；否则追加下一批并自动对齐整行。
        /// </summary>
        /// <param name="userScrolledToBottom">true=用户已拖/滚到 VerticalOffset 接近末尾（显式再次确认）。</param>
        public Task OnScrollNearBottomAsync(bool userScrolledToBottom = false)
        {
            // While the login prompt is shown, scrolling never requests pages.
            if (ShowLoginPrompt)
            {
                return Task.CompletedTask;
            }

            // With no more pages, the bubble appears only if there is a list to scroll.
            if (!_hasMore)
            {
                if (Items.Count > 0)
                {
                    // An explicit scroll to the end forces the bubble even if it was already shown
                    // during this load.
                    ShowNoMoreHintTemporarily(userScrolledToBottom);
                }

                return Task.CompletedTask;
            }

            // A running fetch will fill the rows itself, so the request is not repeated.
            if (IsLoading)
            {
                return Task.CompletedTask;
            }

            // 阈值/防抖仅在 AutoLoadMoreBehavior 判定，这里直接发起下一批请求
            return LoadMoreAsync();
        }

        /// <summary>
        /// Reverses the subscriptions and stops pending work; Items are kept, and CanvasHost must
        /// be assigned again after the next activation.
        /// </summary>
        public void OnUnloaded()
        {
            CancelReloadDebounce();
            CancelNoMoreHint();
            _deferredLoadPending = false;
            CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;
            CommonAppConfig.CloudUserInfoChanged -= OnCloudUserInfoChanged;
            if (_canvasHost != null)
            {
                _canvasHost.PlayListContextChanged -= OnPlayListContextChanged;
                _canvasHost = null;
            }

            // Cancelling stops the running fetch; its generation stays current, so its finally
            // block still clears IsLoading.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = null;
        }

        /// <summary>画布上下文变更（页签切换/新建/打开 PGM）→ 同步转向；开始首次加载且尺寸未就绪时补触发加载。</summary>
        private void OnPlayListContextChanged(object sender, EventArgs e)
        {
            // The layout follows the new canvas on every context change, even when no reload
            // follows.
            RefreshLayoutFromCanvas();

            // A postponed first load takes priority; once it starts there is no need to compare
            // the query key.
            if (TryFlushDeferredLoad("PlayListContextChanged"))
            {
                return;
            }

            // Otherwise a reload happens only if the orientation, language or region differs from
            // the recorded key.
            if (HasListQueryKeyChanged())
            {
                ScheduleReload();
            }
        }

        private void SubscribeListQueryFactorEvents()
        {
            // Removing before adding stops repeated calls from stacking handlers.
            CommonAppConfig.AppLanguageChanged -= OnAppLanguageChanged;
            CommonAppConfig.AppLanguageChanged += OnAppLanguageChanged;
            CommonAppConfig.CloudUserInfoChanged -= OnCloudUserInfoChanged;
            CommonAppConfig.CloudUserInfoChanged += OnCloudUserInfoChanged;
        }

        private void OnAppLanguageChanged(object sender, LanguageType e)
        {
            // A language change that leaves the cloud language tag and the rest of the key
            // unchanged is ignored.
            if (!HasListQueryKeyChanged())
            {
                return;
            }

            InvalidateListByQueryFactor($"language→{LanguageHelper.GetCurrentCloudLanguageTag()}");
        }

        private void OnCloudUserInfoChanged(object sender, CloudUserInfo e)
        {
            // An account change that keeps the same region and the rest of the key is only logged.
            if (!HasListQueryKeyChanged())
            {
                NLogHelper.LogInfo(
                    LogModuleType.Template,
                    $"模版列表云账号变化但查询键未变，跳过刷新 region={ResolveRegionCodeSnapshot()}",
                    nameof(OnCloudUserInfoChanged));
                return;
            }

            // The reason text includes the new region for the log.
            InvalidateListByQueryFactor($"cloudUserInfoChanged→region={ResolveRegionCodeSnapshot()}");
        }

        /// <summary>查询条件变化后的统一入口：取消旧请求 → 重置状态 → 进入加载中 → 再拉取。</summary>
        private void InvalidateListByQueryFactor(string reason)
        {
            NLogHelper.LogInfo(
                LogModuleType.Template,
                $"模版列表查询条件失效 reason={reason}",
                nameof(InvalidateListByQueryFactor));

            // 首次加载尚未完成时不打断，画布派发仍会在 OnLoaded 触发加载
            if (!_hasCompletedLoad && Items.Count == 0 && !ShowList)
            {
                return;
            }

            ScheduleReload();
        }

        /// <summary>当前画布方向 + 语言 + 云用户/区域是否与上次加载一致（决定是否需要重拉）。</summary>
        private bool HasListQueryKeyChanged()
        {
            // Orientation is compared ordinally, while language and region ignore case, so a
            // recorded "EN" matches a current "en". The region snapshot is never empty, so an
            // empty recorded key always counts as changed.
            CaptureCurrentQueryKey(out string orientation, out string language, out string regionCode);
            return !string.Equals(_loadedOrientation, orientation, StringComparison.Ordinal)
                   || !string.Equals(_loadedLanguage, language, StringComparison.OrdinalIgnoreCase)
                   || !string.Equals(_loadedRegionCode, regionCode, StringComparison.OrdinalIgnoreCase);
        }

        private void RememberLoadedQueryKey()
        {
            // Writes the three recorded fields directly through the out parameters.
            CaptureCurrentQueryKey(out _loadedOrientation, out _loadedLanguage, out _loadedRegionCode);
            NLogHelper.LogInfo(
                LogModuleType.Template,
                $"模版列表已缓存查询条件 orientation={_loadedOrientation} language={_loadedLanguage} region={_loadedRegionCode}",
                nameof(RememberLoadedQueryKey));
        }

        private void CaptureCurrentQueryKey(out string orientation, out string language, out string regionCode)
        {
            // Reads the canvas directly rather than _layoutOrientation, so the key reflects the
            // canvas even before the layout is refreshed.
            int width = _canvasHost?.CanvasWidth ?? 0;
            int height = _canvasHost?.CanvasHeight ?? 0;
            orientation = TemplateOrientationResolver.Resolve(width, height);
            language = LanguageHelper.GetCurrentCloudLanguageTag();
            regionCode = ResolveRegionCodeSnapshot();
        }

        private static string ResolveRegionCodeSnapshot()
        {
            // The cloud user's node name wins, then CommonUrl.NodeKey, then "cn"; values are
            // trimmed, so " eu " becomes "eu".
            var region = CommonAppConfig.CloudUserInfo?.NodeName;
            if (!string.IsNullOrWhiteSpace(region))
            {
                return region.Trim();
            }

            var nodeKey = CommonUrl.NodeKey;
            if (!string.IsNullOrWhiteSpace(nodeKey))
            {
                return nodeKey.Trim();
            }

            return "cn";
        }

        /// <summary>画布宽高已知且合法（入口页切回/首次显示前必须满足，否则云端分页会话按「横版」估算，切回后方向错）。</summary>
        private bool HasValidCanvasSize()
        {
            // Both sides must be positive; a missing host gives 0×0 and fails.
            int width = _canvasHost?.CanvasWidth ?? 0;
            int height = _canvasHost?.CanvasHeight ?? 0;
            return width > 0 && height > 0;
        }

        /// <summary>若因画布未就绪而推迟了首次加载，尺寸到位后用当前尺寸补触发加载（避免用默认横版拉云端分页）。</summary>
        private bool TryFlushDeferredLoad(string reason)
        {
            // With nothing postponed, or a size that is still unusable, the caller goes on with
            // its own logic.
            if (!_deferredLoadPending || !HasValidCanvasSize())
            {
                return false;
            }

            // Cleared before scheduling so the postponed load runs only once.
            _deferredLoadPending = false;
            NLogHelper.LogInfo(
                LogModuleType.Template,
                $"模版列表：画布尺寸已就绪（{reason}），开始首次加载 orientation={_layoutOrientation} language={LanguageHelper.GetCurrentCloudLanguageTag()}",
                nameof(TryFlushDeferredLoad));
            ScheduleReload();
            return true;
        }

        /// <summary>
        /// 入口页回顶部 / 语言切换 / 系列ID变化：防抖后统一进入「加载中」并全量重拉。
        /// </summary>
        private void ScheduleReload()
        {
            // Marks the list as not loaded, so OnActivated reloads even if the key matches until
            // this reload finishes.
            _hasCompletedLoad = false;
            // The generation counter starts at 0 and only grows, so -1 never matches and the next
            // end-of-list reach shows the bubble.
            _noMoreHintShownGeneration = -1;
            // Example: an orientation change at 0 ms and a language change at 100 ms produce a
            // single reload near 400 ms.
            CancelReloadDebounce();

            // 已有列表时立即清空并进入加载中状态
            if (Items.Count > 0 || ShowList)
            {
                CancelNoMoreHint();
                Items.Clear();
                _page = 1;
                _hasMore = true;
                // With Items empty, this shows the empty state carrying the loading text and hides
                // the list.
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Loading");
                RaiseListReloadStarted();
            }

            _reloadDebounceCts = new CancellationTokenSource();
            var ct = _reloadDebounceCts.Token;
            // Fire-and-forget; DebouncedReloadAsync logs its own errors and ignores cancellation.
            _ = DebouncedReloadAsync(ct);
        }

        private async Task DebouncedReloadAsync(CancellationToken ct)
        {
            try
            {
                // ConfigureAwait(false) lets ReloadAsync continue off the UI thread; its UI
                // changes go through UiDispatcherProvider.
                await Task.Delay(ReloadDebounce, ct).ConfigureAwait(false);
                await ReloadAsync().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 新一轮 ScheduleReload 会取消上一轮
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Template, "模版列表防抖刷新异常", ex, nameof(DebouncedReloadAsync));
            }
        }

        private void CancelReloadDebounce()
        {
            // Cancelling here drops the pending delay, so its ReloadAsync never runs.
            _reloadDebounceCts?.Cancel();
            _reloadDebounceCts?.Dispose();
            _reloadDebounceCts = null;
        }

        /// <summary>全量重拉：清空列表进入加载中 → 拉取并对齐整行 → 记录查询条件。</summary>
        private async Task ReloadAsync()
        {
            CancelNoMoreHint();
            // Replacing the load token stops any running reload or load-more round.
            _loadCts?.Cancel();
            _loadCts?.Dispose();
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;

            // Clears again on the UI thread, which covers a list that ScheduleReload did not clear
            // and items a load-more round added during the debounce.
            await UiDispatcherProvider.InvokeAsync(() =>
            {
                Items.Clear();
                _page = 1;
                _hasMore = true;
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Loading");
                RaiseListReloadStarted();
            }).ConfigureAwait(false);

            // reset: true starts a new load generation, which discards callbacks from earlier
            // rounds.
            await FetchAlignedPagesAsync(reset: true, ct).ConfigureAwait(false);
            // A cancelled reload does not record the query key, so the next OnActivated or context
            // change reloads. This point is also reached after a failed or unauthorized fetch. In
            // that case the recorded key is cleared, so the next OnActivated reloads.
            if (!ct.IsCancellationRequested)
            {
                if (ShowLoadFailed || ShowLoginPrompt)
                {
                    _loadedOrientation = string.Empty;
                    _loadedLanguage = string.Empty;
                    _loadedRegionCode = string.Empty;
                }
                else
                {
                    RememberLoadedQueryKey();
                }

                _hasCompletedLoad = true;
            }
        }

        /// <summary>滚到底且上一批已回填后，再补一批并对齐整行。</summary>
        private async Task LoadMoreAsync()
        {
            // Reusing the current token lets a reload's cancel stop this round too; a new source
            // is made only when none exists or it was cancelled, as after OnUnloaded.
            if (_loadCts == null || _loadCts.IsCancellationRequested)
            {
                _loadCts = new CancellationTokenSource();
            }

            await FetchAlignedPagesAsync(reset: false, _loadCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// 拉取直到「可见行×列数」完整，或服务端已无更多 / 单页无新增 / 网络失败。
        /// </summary>
        private async Task FetchAlignedPagesAsync(bool reset, CancellationToken ct)
        {
            // Load-more is skipped while any fetch runs; a reset round goes ahead and supersedes
            // the old one through the new generation.
            if (!reset && IsLoading)
            {
                return;
            }

            IsLoading = true;
            // The region is read once per round, so all pages of one round use the same region;
            // orientation and language are read again for each page.
            var regionCode = ResolveRegionCodeSnapshot();
            // reset 必须换代（Interlocked.Increment）：上一轮被 Cancel 的 pending UI 回调不再生效
            int generation = reset
                ? Interlocked.Increment(ref _loadGeneration)
                : Volatile.Read(ref _loadGeneration);

            try
            {
                // Keeps the count between pages without reading Items off the UI thread.
                int localCount = Items.Count;

                do
                {
                    // Cancellation ends the loop through the OperationCanceledException handler
                    // below.
                    ct.ThrowIfCancellationRequested();

                    // A newer reset has started, so this round stops silently and leaves IsLoading
                    // to it.
                    if (generation != Volatile.Read(ref _loadGeneration))
                    {
                        return;
                    }

                    var pageResult = await FetchOnePageAsync(ct, regionCode).ConfigureAwait(false);
                    // Null means unauthorized or failed; FetchOnePageAsync has already set the UI
                    // state and _hasMore.
                    if (pageResult == null)
                    {
                        return;
                    }

                    int addedCount = 0;
                    int snapshotCount = localCount;

                    // Example: a page A, B, C with B already shown adds A and C, so addedCount is
                    // 2.
                    await UiDispatcherProvider.InvokeAsync(() =>
                    {
                        // A callback from a stale or cancelled round drops its page.
                        if (generation != _loadGeneration || ct.IsCancellationRequested)
                        {
                            return;
                        }

                        foreach (var item in pageResult.Items)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Id) &&
                                !Items.Any(x => string.Equals(x.Id, item.Id, StringComparison.Ordinal)))
                            {
                                Items.Add(item);
                                addedCount++;
                            }
                        }

                        snapshotCount = Items.Count;
                        // The empty state is used only when a reset round ends with no items;
                        // otherwise the list state is applied.
                        UpdateStatusAfterFetch(reset && snapshotCount == 0);
                    }).ConfigureAwait(false);

                    // The count captured on the UI thread drives the alignment check in the loop
                    // condition.
                    localCount = snapshotCount;

                    // Zero new items means either an empty page or a page made only of known ids.
                    if (addedCount == 0)
                    {
                        if (pageResult.Items.Count > 0)
                        {
                            // 防止对端 hasMore 总为 true 时死循环
                            _hasMore = false;
                            NLogHelper.LogWarn(
                                LogModuleType.Template,
                                $"模版列表本页 {pageResult.Items.Count} 条均已存在，停止分页 page={_page}",
                                nameof(FetchAlignedPagesAsync));
                        }

                        break;
                    }

                    // The server reports no more pages. Otherwise _page advances, so the next
                    // iteration or the next load-more requests the following page.
                    if (!_hasMore)
                    {
                        break;
                    }

                    // 当前页已回填完成后再请求下一批（滚到底接续）
                    _page++;
                }
                while (TemplateListPaginationAligner.NeedsAnotherPage(localCount, ColumnsPerRow, _hasMore));
            }
            catch (OperationCanceledException)
            {
                // 新搜索或切 Tab 已取消
            }
            catch (Exception ex)
            {
                // Other errors show the failed state on an empty list and a network warning over
                // existing items.
                NLogHelper.LogError(LogModuleType.Template, "模版列表加载异常", ex, nameof(FetchAlignedPagesAsync));
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    if (Items.Count == 0)
                    {
                        ApplyUiState(loginPrompt: false, empty: false, noMore: false, loadFailed: true);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Template_NetworkError"), ResultType.Warning);
                    }
                }).ConfigureAwait(false);
            }
            finally
            {
                // Only the current generation clears IsLoading and raises the event; a stale round
                // leaves both to the newer one.
                if (generation == Volatile.Read(ref _loadGeneration))
                {
                    IsLoading = false;
                    // 起跳、补页、对齐等任意一轮完成时各触发一次；是否需再补页由宿主 View 决定
                    RaiseLoadCycleCompleted();
                }
            }
        }

        /// <summary>安全派发 LoadCycleCompleted：保证异常不穿透 async void/顶层，避免崩溃。</summary>
        private void RaiseLoadCycleCompleted()
        {
            try
            {
                // Handler exceptions are logged instead of escaping into the fetch's finally
                // block.
                LoadCycleCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Template, "模版列表 LoadCycleCompleted 回调异常", ex, nameof(RaiseLoadCycleCompleted));
            }
        }

        /// <summary>安全派发 ListReloadStarted：防抖正式换代那一刻通知 View 可锁定缩限高度，避免 AlignedHeightCapBehavior 同帧重算让列表跳动。</summary>
        private void RaiseListReloadStarted()
        {
            try
            {
                // Handler exceptions are logged, so a failing handler can't stop ScheduleReload or
                // ReloadAsync.
                ListReloadStarted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Template, "模版列表 ListReloadStarted 回调异常", ex, nameof(RaiseListReloadStarted));
            }
        }

        /// <summary>拉取一页并返回结果；未登录/失败在内部设置终态 UI。</summary>
        private async Task<PageFetchResult> FetchOnePageAsync(CancellationToken ct, string regionCode)
        {
            // Orientation comes from the live canvas for each page; without a host both sides are
            // 0.
            var orientation = TemplateOrientationResolver.Resolve(
                _canvasHost?.CanvasWidth ?? 0,
                _canvasHost?.CanvasHeight ?? 0);

            // 每页 20 条，后续由 AutoLoadMoreBehavior 接力补页
            var query = new TemplateListQuery
            {
                Page = _page,
                PageSize = 20,
                Orientation = orientation,
                Language = LanguageHelper.GetCurrentCloudLanguageTag(),
                RegionCode = regionCode,
                // 入口列表只展示已发布
                Status = "published"
            };

            // The token lets a reload or unload cancel the request; the resulting
            // OperationCanceledException is handled by the caller.
            var listResult = await _templateService
                .GetListAsync(query, ct)
                .ConfigureAwait(false);

            // Unauthorized: the list is cleared, the login prompt is shown and paging stops, so
            // later scrolls are ignored.
            if (listResult.IsUnauthorized)
            {
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    Items.Clear();
                    ApplyUiState(loginPrompt: true, empty: false, noMore: false);
                    StatusMessage = ResourceDictionaryManager.GetResource("Cloud_user_not_login");
                }).ConfigureAwait(false);
                // Set after the UI call; a later reload sets it back to true.
                _hasMore = false;
                return null;
            }

            // Failure keeps existing items and shows a warning, or shows the failed state when
            // nothing is loaded; paging stops until a reload.
            if (!listResult.IsSuccess)
            {
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    if (Items.Count == 0)
                    {
                        ApplyUiState(loginPrompt: false, empty: false, noMore: false, loadFailed: true);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Template_NetworkError"), ResultType.Warning);
                    }
                }).ConfigureAwait(false);
                _hasMore = false;
                return null;
            }

            // The server's flag drives both the page loop and the end-of-list bubble.
            _hasMore = listResult.HasMore;
            var items = listResult.Items;
            // TemplateResizeAdapter converts the service items into card view models.
            var viewItems = TemplateResizeAdapter.ToItemViewModels(items);
            return new PageFetchResult(viewItems);
        }

        /// <summary>
        /// Wraps a page so that null can signal a terminal state already handled.
        /// </summary>
        private sealed record PageFetchResult(IReadOnlyList<TemplateItemViewModel> Items);

        /// <summary>根据本轮拉取结果切换「空数据」或「有列表」状态。</summary>
        private void UpdateStatusAfterFetch(bool becameEmpty)
        {
            // Only a reset round that ends with no items shows the empty text.
            if (becameEmpty)
            {
                ApplyUiState(loginPrompt: false, empty: true, noMore: false);
                StatusMessage = ResourceDictionaryManager.GetResource("Template_Empty");
                return;
            }

            // Any other outcome clears the status text; the list is visible when Items has
            // entries.
            ApplyUiState(loginPrompt: false, empty: false, noMore: false);
            StatusMessage = string.Empty;
        }

        /// <summary>同一次加载中只提示一次；再次滚到底不重复唤起气泡（force=显式再次滑动时强制再提示）。</summary>
        private void ShowNoMoreHintTemporarily(bool force)
        {
            // Example: in generation 3 the first end reach records 3 and shows the bubble; later
            // unforced reaches return here, and a forced one shows it again and restarts the 3
            // second timer.
            int generation = Volatile.Read(ref _loadGeneration);
            if (!force && _noMoreHintShownGeneration == generation)
            {
                return;
            }

            _noMoreHintShownGeneration = generation;
            // The old timer stops without hiding, so a bubble already on screen doesn't flicker.
            CancelNoMoreHint(hide: false);
            ShowNoMore = true;
            _noMoreHintCts = new CancellationTokenSource();
            var ct = _noMoreHintCts.Token;
            _ = HideNoMoreHintAfterDelayAsync(ct);
        }

        /// <summary>
        /// The load generation in which the bubble was last shown; -1 means not shown in any
        /// generation.
        /// </summary>
        private int _noMoreHintShownGeneration = -1;

        private async Task HideNoMoreHintAfterDelayAsync(CancellationToken ct)
        {
            try
            {
                // After 3000 ms the bubble hides through UiDispatcherProvider; cancellation is
                // checked again because it can occur between the delay and the dispatch.
                await Task.Delay(NoMoreHintDurationMs, ct).ConfigureAwait(false);
                await UiDispatcherProvider.InvokeAsync(() =>
                {
                    if (!ct.IsCancellationRequested)
                    {
                        ShowNoMore = false;
                    }
                }).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 气泡被取消或新加载已开始
            }
        }

        /// <summary>
        /// hide defaults to true; ShowNoMoreHintTemporarily passes false to restart the timer with
        /// the bubble still showing.
        /// </summary>
        private void CancelNoMoreHint(bool hide = true)
        {
            _noMoreHintCts?.Cancel();
            _noMoreHintCts?.Dispose();
            _noMoreHintCts = null;
            if (hide)
            {
                ShowNoMore = false;
            }
        }

        /// <summary>
        /// Precedence is login prompt, then failure, then empty: login prompt and failure together
        /// show only the prompt. Any of these three also hides the bubble, noMore can only turn the
        /// bubble on, and ShowList depends on the item count at the moment of the call.
        /// </summary>
        private void ApplyUiState(bool loginPrompt, bool empty, bool noMore, bool loadFailed = false)
        {
            ShowLoginPrompt = loginPrompt;
            ShowLoadFailed = loadFailed && !loginPrompt;
            ShowEmpty = empty && !loginPrompt && !loadFailed;

            if (loginPrompt || empty || loadFailed)
            {
                CancelNoMoreHint(hide: true);
            }
            else if (noMore)
            {
                ShowNoMore = true;
            }

            ShowList = !loginPrompt && !loadFailed && Items.Count > 0;
        }

        /// <summary>
        /// One-based page number; every reload resets it to 1.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Cleared by the server's flag, an unauthorized or failed page, or a page of only known
        /// ids; reset to true on reload.
        /// </summary>
        private bool _hasMore = true;
        private int _columnsPerRow = 4;
        private double _cardWidth = LandscapeCardWidth;
        private double _cardHeight = LandscapeCardHeight;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Matches the landscape layout the constructor applies.
        /// </summary>
        private string _layoutOrientation = "landscape";
        // 上次成功拉入列表时的查询条件；仅当画布方向、语言、云账号或区域变化时才重拉
        private string _loadedOrientation = string.Empty;
        private string _loadedLanguage = string.Empty;
        private string _loadedRegionCode = string.Empty;
        private bool _isActionsHorizontal = true;
        /// <summary>
        /// Same gap as the landscape branch of ApplyOrientationLayout.
        /// </summary>
        private Thickness _actionButtonGap = new Thickness(LandscapeActionButtonSpacing, 0, 0, 0);
    }
}
