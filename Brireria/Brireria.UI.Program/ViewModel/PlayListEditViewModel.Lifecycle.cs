/*
 * Keeps the playlist editor's publish status, countdown and lifecycle in step with the task center
 * and the message bus. Task-center messages and the PublichTaskManager TaskStatusChanged event
 * both drive the same flags (running, error, success, scene toolbar and the two publish buttons),
 * and only tasks whose name equals the current program name count. A successful finish starts a
 * one-second DispatcherTimer countdown that later brings the scene toolbar back. StartCountdown,
 * Timer_Tick and StopAndDisposeTimer share _timer and Countdown, and the old timer is always
 * stopped before a new one is made. The file also implements the IPlayListCanvasHost members, plus
 * helpers for media ratio normalization, placing new items and fold page state.
 */
using Base.MessageCenter;
using BLL.Program;
using Brireria.Base.Log;
using unvell.ReoGrid;
using System.Linq;
using System.Windows;
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Controls;
using System.Threading.Tasks;
using GongSolutions.Wpf.DragDrop;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using System.Security.Policy;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Brireria.Base.TrackingPoint;
using System.Windows.Media.Effects;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using System.Windows.Forms;
using System.Collections.Concurrent;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;


namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// 解决：Qt 节目中新增图片/GIF/GPS 媒体后，保存节目弹了 failed to normalize contentMode:
        /// aspectRatio.width or aspectRatio.height not set.
        /// 修复：聚合 Widget 写回 JSON 前，对 JT 节目的图片类子控件做比例锁/DisplayRatio 归一化。
        /// </summary>
        private void NormalizeAspectRatioForJtMedia(Core.Program.Model.Data.WidgetData widgetData)
        {
            // Non-JT programs keep the lock flag as it is and only turn it into a DisplayRatio: a
            // locked picture, GIF or GPS widget becomes ORIGINAL_SIZE and an unlocked one becomes
            // FULL.
            if (!ProgramType.IsJtProgram())
            {
                if (Enum.TryParse<MediaTypeEnum>(widgetData.Type, out var generalMediaType) &&
                    (generalMediaType == MediaTypeEnum.PICTURE ||
                     generalMediaType == MediaTypeEnum.GIF ||
                     generalMediaType == MediaTypeEnum.GPS))
                {
                    // A missing Border or AspectRatio counts as unlocked, so such a widget gets
                    // FULL.
                    bool keepOriginalSize = widgetData.Border?.AspectRatio?.IsLocked ?? false;
                    widgetData.DisplayRatio = keepOriginalSize ? "ORIGINAL_SIZE" : "FULL";
                }
                return;
            }

            // An unknown Type string fails TryParse and returns here, so only the three image-like
            // media kinds are changed.
            if (!Enum.TryParse<MediaTypeEnum>(widgetData.Type, out var mediaType) ||
                (mediaType != MediaTypeEnum.PICTURE &&
                 mediaType != MediaTypeEnum.GIF &&
                 mediaType != MediaTypeEnum.GPS))
            {
                return;
            }

            // For JT programs the lock is cleared only when an AspectRatio object already exists;
            // none is created. FULL is still set either way.
            if (widgetData.Border?.AspectRatio != null)
            {
                widgetData.Border.AspectRatio.IsLocked = false;
            }

            widgetData.DisplayRatio = "FULL";
        }

        /// <summary>
        /// Sets the shared _offset and the starting _lastPosition from the program size. With no
        /// program loaded, both keep their old values.
        /// </summary>
        private void UpdateLastPosition()
        {
            if (PlayListModel == null) return;

            double deviceWidth = PlayListModel!.Width;
            double deviceHeight = PlayListModel!.Height;

            double containerOffsetX = deviceWidth * 0.1f;
            double containerOffsetY = deviceHeight * 0.1f;
            // The step is 10% of the smaller side. For example, a 1920x1080 program gives 192 and
            // 108, so _offset is 108.
            _offset = (int)Math.Min(containerOffsetX, containerOffsetY);
            // Continuing the example, the start is (1920/4 - 108, 1080/4 - 108) = (372, 162), a
            // quarter of the way in and then pulled back by one step.
            _lastPosition = new Point(PlayListModel!.Width / 4 - _offset, PlayListModel!.Height / 4 - _offset);
        }

        /// <summary>
        /// Finds a cascading spot for a new item that is half the container's width and height. It
        /// steps diagonally from lastPosition by offset and wraps the point back inside the
        /// container.
        /// </summary>
        private static Point CalculateNewPosition(double containerWidth, double containerHeight, Point lastPosition, float offset, int maxTryCount = 100)
        {
            double itemWidth = containerWidth / 2;
            double itemHeight = containerHeight / 2;

            bool IsOutOfBounds(Point pos) =>
                pos.X < 0 || pos.Y < 0 ||
                pos.X + itemWidth > containerWidth ||
                pos.Y + itemHeight > containerHeight;

            Point newPoint;
            int tryCount = 0;

            do
            {
                // lastPosition is never changed inside the loop, so each pass starts from the same
                // point. A point that is still out of bounds after the corrections keeps repeating
                // until the try limit is reached.
                newPoint = new Point(lastPosition.X + offset, lastPosition.Y + offset);

                // Wrap example: in 1920x1080 with offset 108 and last (900, 100), the new point is
                // (1008, 208). Since 1008 + 960 > 1920, it moves to (0, 316).
                if (newPoint.X + itemWidth > containerWidth)
                {
                    newPoint = new Point(0, newPoint.Y + offset);
                }

                // Vertical wrap: a point whose bottom edge passes the container height jumps to
                // the top row and keeps its X.
                if (newPoint.Y + itemHeight > containerHeight)
                {
                    newPoint = new Point(newPoint.X, 0);
                }
                tryCount++;
                
                // Once more than maxTryCount passes (100 by default) have run, the origin is
                // returned instead of a bounded point.
                if (tryCount > maxTryCount)
                {
                    return new Point(0, 0);
                }

            } while (IsOutOfBounds(newPoint));

            return newPoint;
        }

        /// <summary>
        /// A retry message clears the error flag, so the next status round can end as a success
        /// instead of an error.
        /// </summary>
        private void OnTaskCenter_RetryMessageChanged(object sender, MessageEventArgs message)
        {
            IsExsitPublishError = false;
        }

        /// <summary>
        /// Handles group progress for the current program only, matched by program name.
        /// </summary>
        private void OnTaskCenter_TaskGroupProgressChanged(object? sender, MessageEventArgs message)
        {
            if (message.Data is TaskGroupProgressInfo progressInfo)
            {
                if (PlayListModel?.Name == progressInfo.TaskName)
                {
                    PublishProgress = progressInfo.TotalProgress;
                    // The task counts come in as wider numbers and are cast to int for display.
                    TaskCount = (int)progressInfo.TaskCount;
                    // 任务全部完成时十分进度条完成了，但是子任务状态 并未完成，所以需手动处理任务组全部完成样式
                    if (progressInfo.TotalProgress >= MaxRetry)
                    {
                        CompletedCount = (int)progressInfo.TaskCount;
                    }
                    else
                    {
                        CompletedCount = (int)progressInfo.CompletedCount;
                    }
                    // The two text properties are computed from the counts, so they are raised by
                    // name after the counts change.
                    RaisePropertyChanged("TaskProgressText");
                    RaisePropertyChanged("PublishRunningText");
                    NLogHelper.LogInfo(LogModuleType.BllAiCenter,
                        $"任务组总进度更新：{progressInfo.TaskName}，总进度：{progressInfo.TotalProgress}%，任务数：{progressInfo.TaskCount}，已完成：{CompletedCount}");
                }
            }
        }

        /// <summary>
        /// Work out the overall state again from every task the manager holds, not only from the
        /// task in this message.
        /// </summary>
        private void OnTaskCenter_TaskStatusChanged(object? sender, MessageEventArgs message)
        {
            if (message.Data is TaskMetadata metadata)
            {
                // Messages for other programs are ignored, so several editors can listen to the
                // same task center.
                if (PlayListModel?.Name != metadata.TaskName)
                {
                    return;
                }

                // 任务出错标记
                if (metadata.TaskStatus == CustomTaskStatus.Failed)
                {
                    // The error flag stays set until a retry message clears it. A later success of
                    // another task therefore still ends in the error state.
                    IsExsitPublishError = true;
                }

                var tasks = PublichTaskManager.GetInstance().GetAllTasks();

                // A task is running if it belongs to this program and is neither Failed nor
                // Cancelled. Completed tasks therefore also count here, as long as they are still
                // listed.
                IsShowTaskRunning = tasks.Any(t =>
                (t.TaskName == PlayListModel?.Name) &&
                (t.TaskStatus != CustomTaskStatus.Failed) &&
                (t.TaskStatus != CustomTaskStatus.Cancelled)
                );

                if (IsShowTaskRunning)
                {
                    // 任务执行中 任务成功状态显示隐藏
                    IsShowTaskError = false;
                    IsShowTaskSuccess = false;
                    IsShowSenceToolBar = false;
                }
                else
                {
                    // 发布完成，发布btn恢复点击
                    if (IsExsitPublishError== true)
                    {
                        IsShowTaskError = true;
                        IsShowTaskRunning = false;
                        IsShowTaskSuccess = false;
                        IsShowSenceToolBar = false;
                    }
                    else
                    {
                        // 任务成功
                        IsShowTaskSuccess = true;
                        IsShowTaskRunning = false;
                        IsShowTaskError = false;
                        IsShowSenceToolBar = false;
                        // 开始 任务倒计时
                        StartCountdown();
                    }

                    // The publish buttons are enabled again only when no task is running, whether
                    // the run ended in an error or a success.
                    IsPublishButtonEnabled = true;
                    IsBatchPublishButtonEnabled = true;
                }
            }
        }

        /// <summary>
        /// Starts the five-step success countdown. It must run on the UI thread, because
        /// Dispatcher.CurrentDispatcher binds the timer to whichever thread calls it.
        /// </summary>
        private void StartCountdown()
        {
            // 停止并释放已有计时器，确保单实例线程安全
            StopAndDisposeTimer();

            // Example: starting at 5, ticks one to five bring the value to 4, 3, 2, 1 and 0. The
            // sixth tick sees 0 and stops, so the toolbar returns about six seconds after the
            // start.
            Countdown = 5;
            NLogHelper.LogDebug(LogModuleType.BllAiCenter, "计时器：开始启动倒计时流程");

            // 明确指定在 UI 线程创建和运行计时器（实例级）
            _timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher.CurrentDispatcher)
            {
                Interval = TimeSpan.FromSeconds(1)
            };

            _timer.Tick += Timer_Tick;

            // 提取初始数字前后的字符串并更新界面显示
            string localizedCountdown = GetLocalizedCountdownString();
            // The localized text has a number inside it. Only the parts before and after that
            // number are kept, and Countdown fills the gap.
            var extractionResult = ExtractNumberAndSurroundingStrings(localizedCountdown);
            BeforeCountdown = extractionResult.BeforeNumber;
            AfterCountdown = extractionResult.AfterNumber;
            NLogHelper.LogDebug(LogModuleType.BllAiCenter,
                $"计时器：提取倒计时字符串结果 - 数字前: '{extractionResult.BeforeNumber}', 数字后: '{extractionResult.AfterNumber}'");

            _timer.Start();
            NLogHelper.LogDebug(LogModuleType.BllAiCenter, $"计时器：已成功启动，开始倒计时，初始值：{Countdown}");
        }

        private void StopAndDisposeTimer()
        {
            if (_timer != null)
            {
                NLogHelper.LogDebug(LogModuleType.BllAiCenter,
                    $"计时器：StopAndDisposeTimer 被调用，当前倒计时值: {Countdown}");
                // The handler is removed and the field is set to null so the old timer cannot call
                // Timer_Tick again. It also keeps a later StartCountdown from stacking a second
                // timer.
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
                NLogHelper.LogDebug(LogModuleType.BllAiCenter, "计时器：已释放定时器资源，设置为 null");
            }
            else
            {
                NLogHelper.LogDebug(LogModuleType.BllAiCenter,
                    $"计时器：StopAndDisposeTimer 被调用，但定时器为 null，无需处理");
            }
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // 性能监控：记录Tick开始时间
            var tickStartTime = DateTime.Now;
            NLogHelper.LogDebug(LogModuleType.BllAiCenter, $"计时器：Tick 事件触发，当前倒计时值: {Countdown}，时间戳: {tickStartTime:HH:mm:ss.ffff}");

            // A tick that was already queued when the timer stopped is dropped here, so Countdown
            // never goes below zero.
            if (_timer == null || !_timer.IsEnabled)
            {
                return;
            }

            // ✅ 每次都获取最新的本地化文本（而不是依赖静态变量）
            // 这样可以确保支持多语言切换时动态调整提取结果
            string currentLocalizedCountdown = GetLocalizedCountdownString();
            var extractionResult = ExtractNumberAndSurroundingStrings(currentLocalizedCountdown);

            if (Countdown > 0)
            {
                Countdown--;

                // ✅ 优化：直接使用实时提取的结果更新显示文本
                BeforeCountdown = extractionResult.BeforeNumber;
                AfterCountdown = extractionResult.AfterNumber;

                var tickEndTime = DateTime.Now;
                var tickDuration = (tickEndTime - tickStartTime).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.BllAiCenter,
                    $"计时器：倒计时减 1，当前值: {Countdown}，更新显示 - BeforeCountdown: '{BeforeCountdown}', AfterCountdown: '{AfterCountdown}'，Tick执行耗时: {tickDuration:F2}ms");
            }
            else
            {
                var tickEndTime = DateTime.Now;
                var tickDuration = (tickEndTime - tickStartTime).TotalMilliseconds;
                NLogHelper.LogDebug(LogModuleType.BllAiCenter, $"计时器：倒计时已归零，准备停止定时器并恢复工具栏显示，Tick执行耗时: {tickDuration:F2}ms");
                // Stop first, then hide the success banner and show the scene toolbar. This ends
                // the flow that started after a successful publish.
                StopAndDisposeTimer();
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = true;
                NLogHelper.LogDebug(LogModuleType.BllAiCenter, "计时器：已恢复工具栏显示，倒计时流程完成");
            }
        }

        /// <summary>
        /// The manager's own event carries no program filter, so the whole state is worked out
        /// again from the task list.
        /// </summary>
        private void OnTaskStatusChanged(object? sender, TaskStatusChangedEventArgs e)
        {
            UpdateTaskRunningVisibility();
        }

        // 检查任务状态以更新 IsShowTaskRunning 的可见性
        private void UpdateTaskRunningVisibility()
        {
            var tasks = PublichTaskManager.GetInstance().GetAllTasks();

            // 检查是否有任何任务的 TaskName 与当前节目名称匹配，并且任务状态不是 Failed 或 Cancelled
            IsShowTaskRunning = tasks.Any(t =>
                (t.TaskName == PlayListModel?.Name) &&
                (t.TaskStatus != CustomTaskStatus.Failed) &&
                (t.TaskStatus != CustomTaskStatus.Cancelled)
            );

            // 更新显示逻辑
            if (IsShowTaskRunning)
            {
                // 存在未完成任务，显示运行中
                IsShowTaskError = false;
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = false;
                IsPublishButtonEnabled = false;
                IsBatchPublishButtonEnabled = false;
            }
            else
            {
                IsShowTaskError = false;
                IsShowTaskSuccess = false;
                IsShowSenceToolBar = false;
                IsShowSenceToolBar = true;
                IsPublishButtonEnabled = true;
                IsBatchPublishButtonEnabled = true;
            }
        }

        public override void OnLoaded()
        {
            // Deferred initialization runs before base.OnLoaded, so any base logic it triggers
            // sees a fully built view model.
            EnsureDeferredViewModelInitialization();
            base.OnLoaded();
            SelectDefaultBottomTab();
            AiResize.AttachUi();
            SyncAiBeautifyOverlayToCurrentPage();
            // Removing before adding keeps repeated loads from leaving several copies of the
            // handler on the singleton manager.
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            PublichTaskManager.GetInstance().TaskStatusChanged += OnTaskStatusChanged;
            NLogHelper.LogInfo(LogModuleType.BllProgram, $"[PerfTiming] PlayListEditVM.OnLoaded hash={this.GetHashCode()} sn={DeviceModel?.Sn ?? "-"}");
        }

        /// <summary>
        /// async void: the caller does not wait for the screenshot. The final log line runs only
        /// after OnScreenShot completes.
        /// </summary>
        public override async void OnUnLoad()
        {
            // 清除编辑追踪上下文，确保不同节目切换时不会混淆
            ProgramEditTrackingHelper.ClearProgramContext();
            AiCreationTrackingHelper.ClearProgramContext();
            AiResize.DetachUi();
            // The beautify entry is disposed and set to null, so the next load starts without the
            // old instance.
            _aiBeautifyEntry?.Dispose();
            _aiBeautifyEntry = null;
            base.OnUnLoad();
            // The same handler that OnLoaded added is removed here, so an unloaded editor stops
            // reacting to publish status.
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;
            if (aiAgentWindow is not null)
            {
                aiAgentWindow.Close();
            }
           
            await OnScreenShot();
            NLogHelper.LogInfo(LogModuleType.BllProgram, $"[PerfTiming] PlayListEditVM.OnUnLoad hash={this.GetHashCode()} sn={DeviceModel?.Sn ?? "-"}");
        }
        /// <summary>
        /// The finalizer removes this instance's handlers from the singleton manager and from each
        /// MessageCenter subscription key listed below.
        /// </summary>
        ~PlayListEditViewModel()
        {
            PublichTaskManager.GetInstance().TaskStatusChanged -= OnTaskStatusChanged;

            MessageCenter.Instance.Unsubscribe("Program_PublishBtnIsEnableMessage",
                      OnPublishBtnIsEnableAction);
            MessageCenter.Instance.Unsubscribe("Program_BatchPublishBtnIsEnableMessage",
                      OnBatchPublishBtnIsEnableAction);
            // 删除设备读取节目的事件监听
            MessageCenter.Instance.Unsubscribe("DeviceReadProgram", OnDeviceReadProgram);

            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged);
            MessageCenter.Instance.Unsubscribe("TaskCenter_TaskGroupProgressChanged", OnTaskCenter_TaskGroupProgressChanged);
            MessageCenter.Instance.Unsubscribe("TaskCenterRetryMessage", OnTaskCenter_RetryMessageChanged);
            MessageCenter.Instance.Unsubscribe("DeviceScreenResolutionChanged", OnDeviceScreenResolutionChanged);
            MessageCenter.Instance.Unsubscribe("Program_MediaImported", OnProgramMediaImportedAction);
            // 取消监听【FOLD 编辑模式已应用】跨窗口事件
            MessageCenter.Instance.Unsubscribe("FoldEditModeApplied", OnFoldEditModeAppliedMessage);
            MessageCenter.Instance.Unsubscribe("IsHighLevelLoginMessage", OnIsHighLevelLoginMessage);
        }

        // 媒体导入
        private void OnProgramMediaImportedAction(object sender, MessageEventArgs message)
        {
            // Only a positive int count is tracked as an upload or add. Zero or a payload that is
            // not an int is ignored.
            if (message.Data is int count && count > 0)
            {
                // 调用TrackMediaEdit方法记录媒体管理操作
                TrackMediaEdit(MediaTypeManagerOperationType.UploadOrAdd);
            }
        }

        // 高级登录态监听
        private void OnIsHighLevelLoginMessage(object sender, MessageEventArgs e)
        {
            if (e.Data is bool isHighLevelLogin)
            {
                // 更新业务状态到使用该状态的地方
                var imageVm = (CurrentControl as FrameworkElement)?.DataContext
                    as RightProperty.DigitalClock.DigitalClockPropertBaseViewModel;
                imageVm?.OnHighLevelLoginChanged(isHighLevelLogin);
            }
        }
        /// <summary>
        /// 收到 FoldEditViewModel 发来的【编辑模式应用成功】消息
        /// 刷新当前编辑器 PlayListData.FoldEditMode → UI 立即切换为编辑模式
        /// </summary>
        private void OnFoldEditModeAppliedMessage(object sender, MessageEventArgs message)
        {
            // 取出本次应用的节目 uuid
            if (message.Data is not string programUuid || string.IsNullOrEmpty(programUuid))
            {
                NLogHelper.LogWarn("[FoldEditModeApplied] invalid program uuid in message", nameof(OnFoldEditModeAppliedMessage));
                return;
            }

            // The uuid check is ordinal and case-sensitive, so a change for another program leaves
            // this editor alone.
            if (PlayListModel == null || !string.Equals(PlayListModel.Uuid, programUuid, StringComparison.Ordinal))
            {
                return;
            }

            if (message.OldData is not int foldEditMode)
            {
                NLogHelper.LogWarn($"[FoldEditModeApplied] missing foldEditMode payload uuid={programUuid}", nameof(OnFoldEditModeAppliedMessage));
                return;
            }

            PlayListModel.FoldEditMode = foldEditMode;
            // Changing the mode alters ShowFoldEditUi and IsFoldPage, so their bindings are
            // refreshed here.
            NotifyFoldPagePropertiesChanged();
            NLogHelper.LogInfo(LogModuleType.BllFold, $"[FoldEditModeApplied] refreshed editor foldEditMode={foldEditMode} uuid={programUuid}", nameof(OnFoldEditModeAppliedMessage));
        }

        // 设备端读取节目
        private void OnDeviceReadProgram(object? sender, MessageEventArgs message)
        {
            if (message.Data is PlayListData playList)
            {
                // The download is tracked under the name of the incoming playlist before it
                // replaces the model being edited.
                TrackProgramManagement(ProgramManagementOperationType.Download, playList.Name, true);
                PlayListModel = playList;
            }
        }
        private void OnPublishBtnIsEnableAction(object? sender, MessageEventArgs message)
        {
            if (message.Data is bool publishbtnState)
            {
                // While a task of this program is running, outside requests cannot turn the
                // publish button on. Only the task status handlers re-enable it.
                if (!IsShowTaskRunning)
                {
                    IsPublishButtonEnabled = publishbtnState;
                }
            }
        }

        private void OnBatchPublishBtnIsEnableAction(object? sender, MessageEventArgs message)
        {
            if (message.Data is bool publishbtnState)
            {
                // The same running-task guard as for the single publish button applies to batch
                // publish.
                if (!IsShowTaskRunning)
                {
                    IsBatchPublishButtonEnabled = publishbtnState;
                }
            }
        }

        public MediumDragHandler? MediumDragHandler
        {
            get => _mediumDragHandler;
            set
            {
                _mediumDragHandler = value;
                RaisePropertyChanged(nameof(MediumDragHandler));
            }
        }

        public MediumDropHandler? MediumDropHandler
        {
            get => mediumDropHandler;
            set
            {
                mediumDropHandler = value;
                RaisePropertyChanged(nameof(MediumDropHandler));
            }
        }

        /// <summary>
        /// After a drop the order changes, so the list is renumbered, saved and then reported to
        /// AiResize in this order.
        /// </summary>
        private void DeviceDropHandler_DataChanged(object? sender, EventArgs e)
        {
            UpdateIndex(); // 更新索引

            SaveData(true, false); // 保存数据，
            // AI 编辑后立即把最新的 AI 范围回写到 Model（避免保存前数据丢失）
            AiResize.OnCanvasEdited(true);
        }

        /// <summary>
        /// Renumbers the audio list of the selected scene from 1 in list order. For example, three
        /// items become 1, 2 and 3 whatever their old numbers were.
        /// </summary>
        private void UpdateIndex()
        {
            var listData = SelectedSceneListItem?.Page.Border.AudioListData;
            if (listData == null) return;
            int index = 1;
            foreach (var item in listData.audioList)
            {
                item.Index = index++;
            }
        }

        public int MouseSeletedCount { get; set; } = 0;

        public bool IsSuperWideProgram
        {
            get => _isSuperWideProgram;
            set
            {
                _isSuperWideProgram = value;
                RaisePropertyChanged(nameof(IsSuperWideProgram));
            }
        }

        #region IPlayListCanvasHost

        /// <summary>当前节目或场景上下文发生变化（切换编辑节目、切场景等），供相关标签缓存数据后判断是否要刷新。</summary>
        public event EventHandler? PlayListContextChanged;

        int IPlayListCanvasHost.CurrentSceneIndex => _selectSceneIndex;

        /// <summary>
        /// The program size is rounded to whole pixels, and is 0 when no program is loaded.
        /// </summary>
        int IPlayListCanvasHost.CanvasWidth =>
            PlayListModel == null ? 0 : (int)Math.Round(PlayListModel.Width);

        int IPlayListCanvasHost.CanvasHeight =>
            PlayListModel == null ? 0 : (int)Math.Round(PlayListModel.Height);

        PlayListData? IPlayListCanvasHost.PlayList => PlayListModel;

        /// <summary>
        /// A page has content when it has direct widgets or any container holding widgets. An
        /// out-of-range scene index or a null page gives false.
        /// </summary>
        bool IPlayListCanvasHost.CurrentPageHasContent
        {
            get
            {
                if (PlayListModel == null || _selectSceneIndex < 0 || _selectSceneIndex >= PlayListModel.SceneItems.Count)
                {
                    return false;
                }
                var page = PlayListModel.SceneItems[_selectSceneIndex]?.Page;
                if (page == null) return false;
                if (page.Widgets != null && page.Widgets.Count > 0) return true;
                if (page.WidgetContainers == null || page.WidgetContainers.Count == 0) return false;
                foreach (var container in page.WidgetContainers)
                {
                    if (container?.Contents?.Widgets != null && container.Contents.Widgets.Count > 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// An out-of-range index falls back to the selected scene. The reload runs at once through
        /// LoadParams, so the task is already complete when it is returned.
        /// </summary>
        Task IPlayListCanvasHost.RefreshCanvasIfCurrentAsync(int sceneIndex)
        {
            if (PlayListModel == null) return Task.CompletedTask;
            if (sceneIndex < 0 || sceneIndex >= PlayListModel.SceneItems.Count)
            {
                sceneIndex = _selectSceneIndex;
            }
            LoadParams(PlayListModel, sceneIndex, _sceneDataChanged, _sceneDataQtChanged);
            return Task.CompletedTask;
        }

        bool IPlayListCanvasHost.SavePlayList() => UpdatePlayList();

        /// <summary>
        /// The template's design size and the program's rounded canvas size are both passed on, so
        /// AiResize can map the template onto the canvas.
        /// </summary>
        void IPlayListCanvasHost.NotifyTemplateApplied(int sceneIndex, int designWidth, int designHeight, string templatePolotnoJson)
        {
            var w = (int)Math.Round(PlayListModel?.Width ?? 0);
            var h = (int)Math.Round(PlayListModel?.Height ?? 0);
            AiResize.OnTemplateApplied(sceneIndex, designWidth, designHeight, w, h, templatePolotnoJson);

            // 模板渲染可能在 View 之前完成，场景切换时 Canvas 会整页清空；保持当前 Tab 不变
            _skipBottomTabReset = true;

            // ignoreLoadGuards is true here, so the device link is updated even during loading or
            // a program switch.
            SyncDeviceRelatedProgramAfterContentChange("模版应用", true);
        }

        #endregion

        /// <summary>
        /// Links the current program to the selected device after its content changes. It skips
        /// when saving is suppressed, when there is no device or program, or when load guards apply
        /// and are not all met.
        /// </summary>
        public void SyncDeviceRelatedProgramAfterContentChange(string reason, bool ignoreLoadGuards = false)
        {
            if (_suppressDeviceRelatedProgramOnSave || DeviceModel == null || PlayListModel == null)
            {
                NLogHelper.LogDebug(LogModuleType.BllFold,
                    $"{reason}跳过关联更新：suppress={_suppressDeviceRelatedProgramOnSave} " +
                    $"device={DeviceModel?.Sn ?? "-"} pl={PlayListModel?.Uuid ?? "-"}");
                return;
            }

            if (!ignoreLoadGuards)
            {
                if (!isSelectRelated || !isLoadRelated || !isErrorRelated || _programSwitchLoadInProgress)
                {
                    NLogHelper.LogDebug(LogModuleType.BllFold,
                        $"{reason}跳过关联更新：select={isSelectRelated} load={isLoadRelated} " +
                        $"error={isErrorRelated} switching={_programSwitchLoadInProgress}");
                    return;
                }
            }

            NLogHelper.LogInfo(LogModuleType.BllFold, $"{reason}更新关联关系 Sn={DeviceModel.Sn}, Uuid={PlayListModel.Uuid}");
            // Clear the related list, then put this program at the top, then save the link through
            // PlayListService with 0 as the last argument.
            ClearRelatedProgramsAction?.Invoke();
            TopSelectedRelatedProgramAction?.Invoke(PlayListModel.Uuid);
            NormalSingleton<PlayListService>.Instance.UpdateDeviceRelatedProgram(DeviceModel.Sn, PlayListModel.Uuid, 0);
        }

        /// <summary>
        /// With no program, the lifted comparison null &gt; 0 is false, so the fold UI stays
        /// hidden.
        /// </summary>
        public bool ShowFoldEditUi => PlayListModel?.FoldEditMode > 0;

        private void RaisePlayListContextChanged()
        {
            PlayListContextChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// True only when fold editing is on for the program and the selected page's Type is
        /// exactly FOLD.
        /// </summary>
        public bool IsFoldPage
        {
            get
            {
                if (!ShowFoldEditUi) return false;
                return SelectedSceneListItem?.Page?.Type == "FOLD";
            }
        }

        /// <summary>
        /// With no page selected, the getter returns true, since null is not FOLD. Setting false is
        /// ignored; only true asks for a NORMAL page.
        /// </summary>
        public bool IsCurrentPageNormal
        {
            get => SelectedSceneListItem?.Page?.Type != "FOLD";
            set
            {
                if (value) OnRequestPageType("NORMAL");
            }
        }

        /// <summary>
        /// The opposite of IsCurrentPageNormal: with no page it returns false, and only setting
        /// true asks for a FOLD page.
        /// </summary>
        public bool IsCurrentPageFold
        {
            get => SelectedSceneListItem?.Page?.Type == "FOLD";
            set
            {
                if (value) OnRequestPageType("FOLD");
            }
        }
    }
}
