/*
 * Sets up the playlist edit view model and adds dropped or sent media onto the editing canvas. The
 * constructor does only light work: it subscribes events, binds commands, hooks the drop handlers
 * and posts the border setup to a background dispatcher pass. The heavier setup runs once in
 * EnsureDeferredViewModelInitialization, which subscribes to message-center topics. One of those
 * topics routes into OnAddMediaToScreenAction, which asks TryResolveMediaAddTarget whether to
 * reuse a container, create a new one or refuse. It then builds the widget, attaches its preview,
 * saves and runs the real-time check. Smaller helpers copy the protocol text to the clipboard and
 * reconcile the protocol list in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Base.MessageCenter;
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.ProgramCheck;
using Brireria.UI.Common.Component;
using Brireria.UI.Common.Component.Buttons;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.AiCommon;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.ViewModel.BottomTab;
using Brireria.UI.Program.ViewModel.AiResize;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, Brireria.UI.Program.AiBeautify.Editor.IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Reconciles the bound collection in place, so existing item instances stay bound instead
        /// of the whole list being replaced. For example, with 5 old and 3 new items, the first 3
        /// are overwritten and the last 2 are removed. With 2 old and 4 new items, 2 are
        /// overwritten and 2 are appended.
        /// </summary>
        private void SyncJtProtocolModels(List<JtProtocolModel> newModels)
        {
            // The index is declared outside the loops so the append loop resumes exactly where the
            // overwrite loop stopped.
            int i = 0;
            for (; i < newModels.Count && i < _jtProtocolModels.Count; i++)
            {
                var oldModel = _jtProtocolModels[i];
                var newModel = newModels[i];
                oldModel.Index = newModel.Index;
                oldModel.Context = newModel.Context;
                oldModel.IsSelected = newModel.IsSelected;
            }

            for (; i < newModels.Count; i++)
            {
                _jtProtocolModels.Add(newModels[i]);
            }

            // Surplus items are removed from the end, so the positions of the kept items do not
            // change.
            while (_jtProtocolModels.Count > newModels.Count)
            {
                _jtProtocolModels.RemoveAt(_jtProtocolModels.Count - 1);
            }
        }
        
        /// <summary>
        /// Has an effect only when the current model is a JtPlayListData; for any other playlist
        /// type the id is dropped.
        /// </summary>
        public void UpdateSelectedJtProgramId(int id)
        {
            if (playListModel is JtPlayListData jtPlayListModel)
            {
                jtPlayListModel.JTProgramId = id;
            }
        }

        
        /// <summary>
        /// Each read of this property builds a new DelegateCommand. The command acts only when its
        /// parameter is a TwoImageToggleButton, and it is always executable.
        /// </summary>
        public ICommand ProtocolExportCommand
        {
            get
            {
                return new DelegateCommand<object?>(
                     res =>
                     {
                         if (res is TwoImageToggleButton t)
                         {
                             // Copying runs on its own thread, so the button state must be changed
                             // through the UI dispatcher. The button stays disabled until every
                             // retry has finished.
                             var thread = new Thread(() =>
                             {
                                 // 等需要执行的东西执行完再启用按钮
                                 Application.Current.Dispatcher.Invoke(() => t.IsEnabled = false);
                                 bool isCopySuccess = false;
                                 // Clipboard.SetText throws when the clipboard is held elsewhere.
                                 // The copy is tried up to 10 times with a 50 ms pause after each
                                 // failure, about half a second at worst.
                                 for (var i = 0; i < 10; i++)
                                 {
                                     try
                                     {
                                         System.Windows.Clipboard.SetText(JtProgramProtocol);
                                         isCopySuccess = true;
                                         break;
                                     }
                                     catch (Exception e)
                                     {
                                         NLogHelper.LogError(LogModuleType.ProgramEdit, "复制失败:" + JtProgramProtocol + ";\n", e);
                                         Thread.Sleep(50);
                                     }
                                 }
                                 // The button is re-enabled whatever the outcome, and then either
                                 // the failure or the success result is shown.
                                 Application.Current.Dispatcher.Invoke(() =>
                                 {
                                     t.IsEnabled = true;
                                     if (!isCopySuccess)
                                     {
                                         Brireria.UI.Common.View.ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("ScreenCtl_CopyClipboard_Fail"), ResultType.Error);
                                         return;
                                     }
                                     Brireria.UI.Common.View.ResultBox.Instance.ShowResult(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("ScreenCtl_CopyClipboard"), ResultType.Waiting);
                                 });
                             });
                             // Clipboard access needs a single-threaded apartment, and the
                             // apartment state must be set before Start.
                             thread.SetApartmentState(ApartmentState.STA);
                             thread.Start();
                         }
                     },
                     arg =>
                     {
                         return true;
                     }
                     );
            }
        }

        /// <summary>
        /// Returns the localized template stored under this resource key, looked up again on every
        /// call so the current language is used.
        /// </summary>
        private string GetLocalizedCountdownString()
        {
            return Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("TaskCenter_PublishSuccess_Static");
        }

        /// <summary>
        /// Splits a template around its first {0}, because the lazy first group stops at the
        /// earliest placeholder. For example, "Closing in {0} s" gives BeforeNumber "Closing in "
        /// and AfterNumber " s". Without a placeholder, or with a line break that "." cannot cross,
        /// both fields keep their defaults. The one-second timeout makes Regex.Match throw
        /// RegexMatchTimeoutException rather than run without limit.
        /// </summary>
        private CountdownResult ExtractNumberAndSurroundingStrings(string input)
        {
            var result = new CountdownResult();
            var match = Regex.Match(input, @"^(.*?)\{0\}(.*)$", RegexOptions.None, TimeSpan.FromSeconds(1));
            if (match.Success)
            {
                if (match.Groups.Count >= 2)
                {
                    result.BeforeNumber = match.Groups[1].Value;
                }

                if (match.Groups.Count >= 3)
                {
                    result.AfterNumber = match.Groups[2].Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Chains to the main constructor with no-op layout and QT callbacks and a no-op dialog
        /// service. AttachViewSurface can supply the real ones later.
        /// </summary>
        public PlayListEditViewModel()
            : this(
                (_, _) => { },
                () => { },
                NoOpConfirmationDialogService.Instance)
        {
        }

        /// <summary>
        /// Created once with the view model. The constructor binds it to this host and listens to
        /// its property changes.
        /// </summary>
        public AiResizeViewModel AiResize { get; } = new AiResizeViewModel();

        private bool isLoadRelated = true;
        private bool isSelectRelated = true;
        private bool isErrorRelated = true;
        private bool _isShowSenceToolBar = true;

        public double CanvasScale { get; set; } = 1d;

        public AiCommonOverlayViewModel AiOverlayState { get; } = new AiCommonOverlayViewModel();

        /// <summary>
        /// Backing list that SyncJtProtocolModels updates in place.
        /// </summary>
        private ObservableCollection<JtProtocolModel> _jtProtocolModels = new ObservableCollection<JtProtocolModel>();
        /// <summary>
        /// Last position handed out for a new container. It is fed back into CalculateNewPosition
        /// together with _offset, so successive containers are placed relative to the previous one.
        /// </summary>
        private Point _lastPosition = new Point(0, 0);
        private int _offset = 10;
        private bool _mediumVisibility = true;
        private bool _layoutHeaderVisibility = true;
        private readonly List<LayoutBorderModel> DefautLayoutBorders = new List<LayoutBorderModel>();
        /// <summary>
        /// Admits only one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _loadParamsLock = new SemaphoreSlim(1, 1);
        private DateTime _lastInvokeTime = DateTime.MinValue;
        private readonly ActionDebouncer<(PlayListData, int, Action, Action)> _loadParamsDebouncer =
            new ActionDebouncer<(PlayListData, int, Action, Action)>(TimeSpan.Zero, default);
        private ObservableCollection<WidgetMediaStore> _fileItems = new ObservableCollection<WidgetMediaStore>();
        private ObservableCollection<WidgetMediaStore> _allFileItems = new ObservableCollection<WidgetMediaStore>();
        private double _borderScrollSpeed = 2;
        private double _borderWidth = 1;
        private string _firstBColor = "#FF0000";
        private string _secondBColor = "#00FF00";
        private ObservableCollection<MemberValue> _borderTypes = new ObservableCollection<MemberValue>();
        private ObservableCollection<MemberValue> _borderStyles = new ObservableCollection<MemberValue>();
        private ObservableCollection<MemberValue> _patternStyles = new ObservableCollection<MemberValue>();
        private bool _isClockWise = true;

        /// <summary>
        /// Only light work runs here. Border lists, message subscriptions and language handling
        /// wait for EnsureDeferredViewModelInitialization.
        /// </summary>
        public PlayListEditViewModel(Action<LayoutBorderModel, bool> action, Action initQt, IConfirmationDialogService dialogService) : base(false)
        {
            _dialogService = dialogService;
            NLogHelper.LogInfo(LogModuleType.Debug, "[PerfTiming] PlayListEditVM ctor (light) begin");

            SubscribeEvent();
            BindingCommand();

            // Border initialization is queued at Background priority, so the constructor returns
            // before the default and custom borders exist.
            UiDispatcherProvider.Post(() =>
            {
                InitDefalutLayoutBorder();
                InitCustomLayoutBorder();
            }, UiDispatchPriority.Background);
            // Removing the delegate before adding it keeps the same callback from being registered
            // twice.
            AddLayoutBorderAction -= action;
            AddLayoutBorderAction += action;
            InitQtAction -= initQt;
            InitQtAction += initQt;

            this.AiResize.BindHost(this);
            this.AiResize.PropertyChanged += OnAiResizePropertyChanged;

            this.MediumDropHandler = new MediumDropHandler();
            this.MediumDragHandler = new MediumDragHandler();

            this.BkMusicDropHandler = new DropHandler<AudioDetail>();
            // Background music and widget drops share one change handler.
            this.BkMusicDropHandler.DataChanged += DeviceDropHandler_DataChanged;

            this.WidgetDropHandler = new DropHandler<WidgetData>();
            this.WidgetDropHandler.DataChanged += DeviceDropHandler_DataChanged;

            NLogHelper.LogInfo(LogModuleType.Debug, "[PerfTiming] PlayListEditVM ctor (light) end");
        }

        /// <summary>
        /// 由视图重新绑定布局边框回调、QT 初始化回调与确认对话框服务。
        /// </summary>
        public void AttachViewSurface(Action<LayoutBorderModel, bool>? layoutOp, Action? initQt, IConfirmationDialogService dialogService)
        {
            // Plain assignment replaces the whole invocation list, including the delegates added
            // in the constructor. Passing null clears the callback.
            AddLayoutBorderAction = layoutOp;
            InitQtAction = initQt;
            _dialogService = dialogService;
        }

        /// <summary>
        /// 延迟初始化：边框样式、多语言与消息订阅，与构造函数分离，仅执行一次。
        /// </summary>
        private void EnsureDeferredViewModelInitialization()
        {
            // The flag is set before any work is done, so a re-entrant call returns at once. If a
            // later step throws, the remaining steps are never retried.
            if (this._deferredVmInitCompleted)
            {
                return;
            }
            this._deferredVmInitCompleted = true;

            NLogHelper.LogInfo(LogModuleType.Debug, "[PerfTiming] PlayListEditVM deferred init begin");
            // The border lists are filled before the language handler is attached, so LangChanged
            // always finds them populated.
            BorderTypes = MemberValue.GetBorderType();
            BorderStyles = MemberValue.GetColorBorderStyles();
            PatternStyles = MemberValue.PatternBorderStyles;

            // 多语言
            CommonAppConfig.AppLanguageChanged += LangChanged;

            this.WidContainerSettingControlViewModel = new WidContainerSettingControlViewModel();

            // 消息订阅
            MessageCenter.Instance.Subscribe("Program_PublishBtnIsEnableMessage", OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Subscribe("Program_BatchPublishBtnIsEnableMessage", OnBatchPublishBtnIsEnableAction);
            // This registers a single callback with the check manager rather than adding a
            // subscription.
            ProgramCheckManager.GetInstance().SetProgramCheckAction(OnProgramCheckDeleteAction);
            MessageCenter.Instance.Subscribe("DeviceReadProgram", OnDeviceReadProgram);
            // The task-center and later topics are delivered on the UI thread at DataBind
            // priority. The earlier subscriptions use the Subscribe defaults.
            MessageCenter.Instance.Subscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged, false,
                DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("TaskCenter_TaskGroupProgressChanged", OnTaskCenter_TaskGroupProgressChanged, false,
                DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("TaskCenterRetryMessage", OnTaskCenter_RetryMessageChanged, false,
                DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("AddMediaToScreenMessage", OnAddMediaToScreenAction, false, DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("ProgramRealTimeCheckMessage", OnProgramRealTimeCheckAction, false, DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("Program_MediaImported", OnProgramMediaImportedAction, false, DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("DeviceScreenResolutionChanged", OnDeviceScreenResolutionChanged, false, DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("FoldEditModeApplied", OnFoldEditModeAppliedMessage, false, DispatcherPriority.DataBind, MessageDispatchMode.UI);
            MessageCenter.Instance.Subscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage, false,
                 DispatcherPriority.DataBind, MessageDispatchMode.UI);
            // 节目编辑追踪：注入节目名和当前页面名称获取委托
            ProgramEditTrackingHelper.SetProgramContext(
                () => PlayListModel?.Name ?? string.Empty,
                () => SelectedSceneListItem?.Page?.Name ?? string.Empty);

            // AI 创作追踪：注入当前节目名称获取委托
            AiCreationTrackingHelper.SetProgramContext(
                () => PlayListModel?.Name ?? string.Empty);

            NLogHelper.LogInfo(LogModuleType.Debug, "[PerfTiming] PlayListEditVM deferred init end");
        }

 
        /// <summary>
        /// Rewrites the labels of the existing border members for the new language, then makes the
        /// selection bindings re-read them. Any exception is logged and swallowed, so it never
        /// reaches the code that raised AppLanguageChanged.
        /// </summary>
        private void LangChanged(object? sender, LanguageType e)
        {
            try
            {
                NLogHelper.LogDebug(LogModuleType.ProgramEdit, $"Init LangChanged {e}");
                var borderTypeSelected = this.BorderTypeSelected;
                MemberValue.UpdateMember(this.BorderTypes.ToList());
                // The selection is cleared through the setter and the old value is restored
                // straight into the backing field. The change notification then pushes the
                // relabelled item without running the setter logic a second time.
                this.BorderTypeSelected = null;
                this._borderTypeSelected = borderTypeSelected;
                RaisePropertyChanged(nameof(BorderTypeSelected));

                var borderStyle = this.BorderStylesSelected;
                MemberValue.UpdateColorBorderStyles(this.BorderStyles.ToList());
                this.BorderStylesSelected = null;
                this._borderStylesSelected = borderStyle;
                RaisePropertyChanged(nameof(BorderStylesSelected));

                RaisePropertyChanged(nameof(PublishRunningText));
                RaisePropertyChanged(nameof(ImportFailMessage));

                // AI 弹窗若打开则刷新文案
                if (this.AiOverlayState.IsVisible)
                    this.AiOverlayState.RefreshLocalTextsForLanguage(this.OverlayOwner);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.ProgramEdit, "多语言异常", ex);

            }
        }

        /// <summary>
        /// Runs the checks in a fixed order: blocked media is dropped, AI beautify mode hands the
        /// payload off, and then the target container is resolved. Only after that is a widget
        /// created and placed in either an existing or a new container.
        /// </summary>
        private void OnAddMediaToScreenAction(object? sender, MessageEventArgs e)
        {
            if (e.Data is WidgetMediaStore blockedMedia && !blockedMedia.CanAddToScreen)
            {
                return;
            }

            if (IsAiBeautifyEditorPanelMode)
            {
                // The delegate is copied to a local so that a concurrent unsubscribe cannot null
                // it between the check and the call.
                var addComponentAsync = AiBeautifyComponentAddAsync;
                if (addComponentAsync != null)
                    addComponentAsync(e.Data);
                return;
            }

            if (!TryResolveMediaAddTarget(SelectedSceneListItem, ContainerSelected, ProgramType, out var targetContainer, out var targetError))
            {
                if (targetError != null)
                {
                    // The maximum-window message is formatted with 20, the same container limit
                    // that TryResolveMediaAddTarget enforces, and it is shown as a warning. Other
                    // error keys are shown as errors.
                    bool isMaxWindow = targetError == @"Program_MaxWindowCount";
                    var message = isMaxWindow
                        ? string.Format(Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource(targetError), 20)
                        : Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource(targetError);
                    Brireria.UI.Common.View.ResultBox.Instance.ShowResult(message, isMaxWindow ? ResultType.Warning : ResultType.Error);
                }
                return;
            }

            WidgetData? widgetData = null;
            if (PlayListModel == null) return;
            // The default widget size is half the program size with integer division; for example,
            // 1920x1080 gives 960x540.
            var sourceWidthAndHeight = ((int)PlayListModel.Width / 2, (int)PlayListModel.Height / 2);
            bool changeRatio = false;

            // Two payload shapes are accepted. For a media store item, the default half size is
            // kept. For a dragged attribute item, GetWidgetWidthAndHeight supplies the size, and
            // the shorter program side plus that height go to CreateWidgetData.
            if (e.Data is WidgetMediaStore widgetMediaStore)
            {
                widgetData = WidgetDataManager.Instance.CreateWidgetData(new DragWidgetItem<WidgetMediaStore>(WidgetTabType.Media, widgetMediaStore));
            }
            else if (e.Data is DragWidgetItem<DragItemData> widgetAttrItem && widgetAttrItem.ItemData != null)
            {
                // Text link and text queue widgets later give their computed size to a newly
                // created container as well.
                changeRatio = widgetAttrItem.ItemData.MediaType == MediaType.TextLink ||
                          widgetAttrItem.ItemData.MediaType == MediaType.TextQueue;
                
                sourceWidthAndHeight =
                    WidgetDataManager.Instance.GetWidgetWidthAndHeight(widgetAttrItem.ItemData.MediaType, (int)PlayListModel.Width, (int)PlayListModel.Height);
                
                widgetData = WidgetDataManager.Instance.CreateWidgetData(
                    widgetAttrItem,
                    (int)Math.Min(PlayListModel.Width, PlayListModel.Height), ProgramType,
                    sourceWidthAndHeight.Item2);
            }
            if (widgetData == null)
            {
                return;
            }

            // The widget is fetched back from the manager by Uuid, so the later layout and
            // container edits apply to the registered instance.
            var widgetdata = WidgetDataManager.Instance.GetWidgetData(widgetData.Uuid.ToString());
            if (widgetdata == null)
            {
                return;
            }

            widgetdata.Layout = new Layout
            {
                width = $"{sourceWidthAndHeight.Item1}",
                height = $"{sourceWidthAndHeight.Item2}",
                x = $"{0}",
                y = $"{0}"
            };
            NormalizeAspectRatioForJtMedia(widgetdata);

            // When reusing a container, the widget takes the container's layout and UpdateMetaData
            // resizes its data to that layout.
            if (targetContainer != null)
            {
                // —— 复用已有容器：更新布局 + 图片尺寸 + 视图同步 ——
                widgetdata.Layout = targetContainer.Layout;
                WidgetDataManager.Instance.UpdateMetaData(widgetdata, targetContainer.Layout);

                var targetPreview = PreviewManager.Instance.GetContainerPreview(targetContainer.Uuid.ToString());
                // Without a live preview handle, the widget is not added to the container data
                // either, so the data and the preview stay in step.
                if (targetPreview == null || targetPreview.GetId() == IntPtr.Zero)
                {
                    // 目标容器无预览时不挂载子控件
                    NLogHelper.LogWarn(LogModuleType.Program, $"Add media skipped: no active container preview uuid={targetContainer.Uuid}");
                    return;
                }

                targetContainer.Contents.Widgets.Add(widgetdata);
                AddWidgetPreview(targetPreview.GetId(), widgetdata, true, true);
                ContainerSelected = targetContainer;
                SelectedWidgetItem = widgetdata;
                SetJtProgramWidgetDuration();
                SaveData();

                this.ProgramRealTimeCheck();
                base.RaisePropertyChanged(nameof(ClearIsEnabled));

                return;
            }

            // —— 新建流程：计算坐标创建容器 ——
            if (SelectedSceneListItem != null && PlayListModel != null)
            {
                // The new container is stacked one above the current highest ZOrder. On an empty
                // page it gets 0.
                int zOrder = 0;
                if (SelectedSceneListItem.Page.WidgetContainers.Count > 0)
                {
                    zOrder = SelectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
                }

                var newPosition = CalculateNewPosition(PlayListModel.Width, PlayListModel.Height, _lastPosition, _offset, MaxRetry);

                // The new container is half the program size, rounded, and placed at the computed
                // position.
                ContainerSelected = new WidgetContainerData()
                {
                    Layout = new Layout()
                    {
                        width = $"{Math.Round(PlayListModel.Width / 2)}",
                        height = $"{Math.Round(PlayListModel.Height / 2)}",
                        x = $"{newPosition.X}",
                        y = $"{newPosition.Y}"
                    },
                    ZOrder = zOrder
                };
                _lastPosition = newPosition;
                // For text link and text queue widgets, the container is resized to the widget
                // size and moved to the origin. _lastPosition has already advanced by this point.
                if (changeRatio)
                {
                    ContainerSelected.Layout = new Layout()
                    {
                        width = $"{sourceWidthAndHeight.Item1}",
                        height = $"{sourceWidthAndHeight.Item2}",
                        x = $"{0}",
                        y = $"{0}"
                    };
                }

                SelectedSceneListItem.Page.WidgetContainers.Add(ContainerSelected);

                // The container preview has to exist first, because its handle is the parent for
                // the widget preview.
                var containerPreview = AddWidgetContainerPreview(ContainerSelected, true);
                ContainerSelected.Contents.Widgets.Add(widgetdata);
                AddWidgetPreview(containerPreview.GetId(), widgetdata, true, true);
                SetJtProgramWidgetDuration();
                SaveData();
                this.AiResize.OnCanvasEdited();

                // The preview is told the stacking order after the widget is attached.
                PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString())?.SetWidgetZ(ContainerSelected.ZOrder);

                ProgramRealTimeCheck();
                base.RaisePropertyChanged(nameof(ClearIsEnabled));
                // This callback, and AiResize.OnCanvasEdited above, run only on the new-container
                // path.
                MediaAddedToScreenAction?.Invoke();
            }
        }

        /// <summary>
        /// Three outcomes are possible. A return of true with a container means reuse it, and true
        /// with null means create a new container. A return of false carries an error key, or null
        /// when there is no scene, in which case the caller stays silent. JT programs never reuse
        /// the selected container. The selection is matched by Uuid within this scene, so a
        /// container selected in another scene is not picked.
        /// </summary>
        private static bool TryResolveMediaAddTarget(SceneData? scene, WidgetContainerData? selectedContainer,
            ProgramType programType, out WidgetContainerData? targetContainer, out string? errorKey)
        {
            targetContainer = null;
            errorKey = null;
            if (scene == null)
            {
                return false;
            }

            if (!programType.IsJtProgram() && selectedContainer != null)
            {
                targetContainer = scene.Page.WidgetContainers.FirstOrDefault(c => c.Uuid == selectedContainer.Uuid);
            }

            if (targetContainer != null)
            {
                // A reused container that holds an Excel fixed-rows widget refuses new media.
                if (CheckContainerHasExcelFixedRowsWidget(targetContainer))
                {
                    errorKey = "ExcelFixRowsTips";
                    return false;
                }
            }
            else if (scene.Page.WidgetContainers.Count >= 20)
            {
                // The 20-container limit applies only when a new container would be created.
                // Adding media to an existing container is still allowed at the limit.
                errorKey = "Program_MaxWindowCount";
                return false;
            }

            return true;
        }
    }
}
