/*
 * Keeps the playlist editor's selected page in step with its page type (normal or fold) and reacts
 * when the device's support for duration-based play changes. It also responds to a new program
 * model by fixing legacy aspect ratios, attaching to any import-from-device task and pushing
 * sizes. A page-type request runs from SelectedFoldPageTypeIndex or TryRequestFoldPageTypeByIndex
 * through OnRequestPageType into TrySwitchPageType. Only after a switch succeeds does it notify
 * bindings, save and run the real-time check. Switching to fold removes every widget other than
 * pictures and videos, asking the user first when there are any.
 * SetupWidContainerSettingControlViewModel wires the container-setting view model's page callbacks
 * back into this view model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using unvell.ReoGrid;
using Brireria.UI.Common;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel.BottomTab;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Drawing.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using Path = System.IO.Path;
using RichTextBox = System.Windows.Controls.RichTextBox;
using TabItem = System.Windows.Controls.TabItem;
using Task = System.Threading.Tasks.Task;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;
using Brireria.Base.Utils;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.Core.ProgramImport;
using Brireria.Core.ProgramImport.Model;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 编辑界面
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// 页面类型下拉框的选中索引：0=普通（NORMAL），1=折页（FOLD）。
        /// 与绑定配合使用；写入时执行切换（含可能的确认对话框）。
        /// </summary>
        public int SelectedFoldPageTypeIndex
        {
            // The getter comes from IsCurrentPageFold, so it always reads the model's state rather
            // than the last index written.
            get => IsCurrentPageFold ? 1 : 0;
            set
            {
                // Only index 1 means FOLD; any other value, including -1 when the ComboBox has no
                // selection, is treated as NORMAL.
                var newType = (value == 1) ? "FOLD" : "NORMAL";
                // This compares the raw Page.Type, while OnRequestPageType compares the normalized
                // type. The setter ignores the bool result, so a cancelled switch is not rolled
                // back here.
                if (SelectedSceneListItem?.Page?.Type != newType)
                {
                    OnRequestPageType(newType);
                }
            }
        }

        /// <summary>
        /// View 收到下拉框 SelectionChanged 事件后调用：
        /// 若 VM 当前状态与目标不同则尝试切换，切换失败时交由 View 回滚 ComboBox.SelectedIndex。
        /// </summary>
        /// <param name="targetIndex">0 = NORMAL（新），1 = FOLD（折）</param>
        /// <returns>true = 生效（切换成功或本已是目标）；false = 用户取消/设备不支持</returns>
        public bool TryRequestFoldPageTypeByIndex(int targetIndex)
        {
            string newType = targetIndex == 1 ? "FOLD" : "NORMAL";
            // Returns true when the page is already of the target type, so the view only rolls
            // back after a real cancel or failure.
            return OnRequestPageType(newType);
        }

        /// <summary>
        /// 是否支持按时长播放
        /// </summary>
        public bool IsSupportPageDuration
        {
            get => _isSupportPageDuration;
            set
            {
                // Runs only when the flag actually changes, so setting the same value again never
                // rewrites or saves rules.
                if (_isSupportPageDuration != value)
                {
                    var oldValue = _isSupportPageDuration;
                    _isSupportPageDuration = value;

                    // 设备切换 IsSupportPageDuration 时，自动转换规则格式
                    if (SelectedSceneListItem != null)
                    {
                        // Only the currently selected scene is converted; other scenes in the
                        // program keep their rules.
                        var currentRule = SelectedSceneListItem.Rules;

                        // 设备不支持按时长播放时，当前页的 DURATION 规则切回 TIMES
                        if (!value && Brireria.Core.Program.Utils.IsDurationRule(currentRule))
                        {
                            // 把 Duration(总时长ms) 换算为循环次数，最少为 1
                            long totalDuration = SelectedSceneListItem.Duration ?? 0;
                            // Rounds up: Duration 25000 ms with CalculatedDuration 10000 ms gives
                            // (25000 + 9999) / 10000 = 3 repeats. If either value is missing or 0,
                            // the count stays 1.
                            long calc = SelectedSceneListItem.CalculatedDuration ?? 0;
                            long convertedTimes = 1;
                            if (totalDuration > 0 && calc > 0)
                            {
                                convertedTimes = (totalDuration + calc - 1) / calc;
                                if (convertedTimes <= 0) convertedTimes = 1;
                            }
                            NLogHelper.LogInfo(LogModuleType.Program,
                                $"播放规则：设备不支持按时长播放(IsSupportPageDuration=false)，页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 从 DURATION 切回 TIMES，" +
                                $"RepeatCount={SelectedSceneListItem.RepeatCount} -> {convertedTimes}，Duration={totalDuration}ms，CalculatedDuration={calc}ms");
                            // _isRulesChanging stays true while RepeatCount, Rules and the save
                            // are written, and the finally block clears it even if SaveData
                            // throws.
                            _isRulesChanging = true;
                            try
                            {
                                // The long count is cast to int here.
                                SelectedSceneListItem.RepeatCount = (int)convertedTimes;
                                SelectedSceneListItem.Rules = "TIMES";
                                // 立即持久化规则改动
                                SaveData(true, false);
                            }
                            finally
                            {
                                _isRulesChanging = false;
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(currentRule))
                        {
                            // Every other non-blank rule goes through ConvertRuleForDevice with
                            // the new support flag. It is saved only when the conversion changed
                            // the text, so an unchanged rule causes no save.
                            var convertedRule = Core.Program.Utils.ConvertRuleForDevice(currentRule, value);
                            if (currentRule != convertedRule)
                            {
                                NLogHelper.LogInfo(LogModuleType.Program,
                                    $"播放规则：IsSupportPageDuration从 {oldValue} 变为 {value}，页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 规则已转换: {currentRule} -> {convertedRule}");
                                SelectedSceneListItem.Rules = convertedRule;
                                // 规则变化落库
                                SaveData(true, false);
                            }
                        }
                    }
                    // Raised after any conversion, so listeners see the new flag only once the
                    // page rules already match it.
                    RaisePropertyChanged(nameof(IsSupportPageDuration));
                }
            }
        }

        /// <summary>
        /// 节目数据
        /// </summary>
        public PlayListData PlayListModel
        {
            get => playListModel;
            set
            {
                // The reset block runs only for a different object. Reassigning the same instance
                // skips it but still runs UpdateLastPosition and the size push below.
                if (!ReferenceEquals(playListModel, value))
                {
                    // AI 编辑器面板模式下切换节目，使进行中的加载失效
                    if (IsAiBeautifyEditorPanelMode)
                    {
                        InvalidateAiBeautifyEditorLoadAttempts();
                    }

                    // 兼容层：规范化旧节目中图片/视频/GIF 的显示比例与锁定状态
                    NormalizeAspectRatioForLegacyPrograms(value);
                    // Normalization runs before the field is stored, so every notification below
                    // already sees the adjusted widgets.
                    playListModel = value;
                    // _skipBottomTabReset lets a caller swap the model without changing the
                    // selected bottom tab.
                    if (!_skipBottomTabReset)
                    {
                        SelectDefaultBottomTab();
                    }
                    RaisePropertyChanged(nameof(PlayListModel));
                    // 同步折页属性
                    NotifyFoldPagePropertiesChanged();
                    // Runs after the field is set because UpdateImportTask looks up the task by
                    // PlayListModel.Uuid.
                    UpdateImportTask();
                    CheckIsSuperWideProgram(DeviceModel);
                    UpdateContainerSelectedScreenSize();
                    RaisePlayListContextChanged();
                }
                UpdateLastPosition();
                // 每次 PlayListModel 赋值（含同一对象重赋值）都重新推送宽高
                if (MediumDragHandler != null)
                {
                    // The sizes are truncated to int, and a null model pushes 0 × 0.
                    MediumDragHandler.ProgramWidth = (int)(PlayListModel?.Width ?? 0);
                    MediumDragHandler.ProgramHeight = (int)(PlayListModel?.Height ?? 0);
                }
            }
        }

        /// <summary>
        /// Walks every scene page's containers and unlocks each container border's aspect ratio.
        /// For picture, video and GIF widgets that have aspect-ratio data, it sets DisplayRatio and
        /// the lock to match. Page-level widgets outside containers are not visited.
        /// </summary>
        private static void NormalizeAspectRatioForLegacyPrograms(PlayListData playListData)
        {
            if (playListData?.SceneItems == null)
            {
                return;
            }

            foreach (var scene in playListData.SceneItems)
            {
                // A null scene, page or container list is skipped rather than treated as an error.
                var containers = scene?.Page?.WidgetContainers;
                if (containers == null)
                {
                    continue;
                }

                foreach (var container in containers)
                {
                    if (container?.Border?.AspectRatio != null)
                    {
                        // Container borders are always unlocked, whatever their widgets say.
                        container.Border.AspectRatio.IsLocked = false;
                    }

                    var widgets = container?.Contents?.Widgets;
                    if (widgets == null)
                    {
                        continue;
                    }

                    foreach (var widget in widgets)
                    {
                        // A null Type fails the parse and is skipped, and Enum.TryParse here is
                        // case-sensitive.
                        if (!System.Enum.TryParse(widget?.Type, out MediaTypeEnum mediaTypeEnum) ||
                            (mediaTypeEnum != MediaTypeEnum.PICTURE &&
                             mediaTypeEnum != MediaTypeEnum.VIDEO &&
                             mediaTypeEnum != MediaTypeEnum.GIF))
                        {
                            continue;
                        }

                        if (widget?.Border?.AspectRatio == null)
                        {
                            continue;
                        }

                        // 规范化遗留节目的比例数据：
                        // - 空 → FULL，不锁定比例
                        // - ORIGINAL_SIZE → 保留并锁定比例
                        // - FULL → 不锁定比例
                        if (string.IsNullOrWhiteSpace(widget.DisplayRatio))
                        {
                            // Examples: blank becomes FULL and unlocked; "original_size" becomes
                            // "ORIGINAL_SIZE" and locked; "full" becomes "FULL" and unlocked. Any
                            // other value is left as it is, lock included.
                            widget.Border.AspectRatio.IsLocked = false;
                            widget.DisplayRatio = "FULL";
                        }
                        else if (string.Equals(widget.DisplayRatio, "ORIGINAL_SIZE", StringComparison.OrdinalIgnoreCase))
                        {
                            widget.Border.AspectRatio.IsLocked = true;
                            widget.DisplayRatio = "ORIGINAL_SIZE";
                        }
                        else if (string.Equals(widget.DisplayRatio, "FULL", StringComparison.OrdinalIgnoreCase))
                        {
                            widget.Border.AspectRatio.IsLocked = false;
                            widget.DisplayRatio = "FULL";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查是否宽节目
        /// </summary>
        /// <param name="deviceModel"></param>
        private void CheckIsSuperWideProgram(DeviceModel deviceModel)
        {
            // If either the device or the program is null, IsSuperWideProgram keeps its previous
            // value.
            if (deviceModel is not null && PlayListModel is not null)
            {
                // Example: a device without protocol debugging, MaxWidth 3840, and a program 4000
                // wide gives true. A device with protocol debugging always gives false.
                IsSuperWideProgram = deviceModel.GetIsSupportProtocolDebugging() == false &&
                                     PlayListModel.Width > deviceModel.MaxWidth;
            }
        }
        /// <summary>
        /// 通知折页属性变化并联动标签页状态
        /// </summary>
        private void NotifyFoldPagePropertiesChanged()
        {
            // These properties are all derived from the selected page's type, so all of them are
            // raised together whenever the page or its type changes.
            RaisePropertyChanged(nameof(ShowFoldEditUi));
            RaisePropertyChanged(nameof(IsFoldPage));
            RaisePropertyChanged(nameof(IsCurrentPageNormal));
            RaisePropertyChanged(nameof(IsCurrentPageFold));
            RaisePropertyChanged(nameof(SelectedFoldPageTypeIndex));

            // 将折页状态透传给 WidContainerSettingControlViewModel，用于仅控制组件内部按钮显示（不改变 Tab）
            if (SelectedSceneListItem != null)
            {
                // Passes the page's UUID and fold flag to the container-setting view model, which
                // only has the flag once a scene is selected.
                WidContainerSettingControlViewModel?.UpdatePageFoldState(SelectedSceneListItem.Uuid, IsFoldPage);
            }

            // Only a fold page forces the default bottom tab; returning to normal leaves the
            // current tab alone.
            if (IsFoldPage)
            {
                SelectDefaultBottomTab();
            }
        }

        /// <summary>
        /// 通过视图模型服务执行页面类型切换
        /// </summary>
        /// <param name="newType">新类型（NORMAL/FOLD）</param>
        /// <returns>true=执行成功或重复切换；false=被用户取消或不满足设备条件</returns>
        private bool OnRequestPageType(string newType)
        {
            var page = SelectedSceneListItem?.Page;
            if (page is null)
            {
                return false;
            }
            // A repeat request for the current type returns true without saving, notifying or
            // checking again.
            if (FoldPageType.Normalize(page.Type) == newType)
            {
                return true;
            }
            if (!TrySwitchPageType(newType))
            {
                return false;
            }
            // These run only after a successful switch: bindings are refreshed first, then the
            // page is saved and checked in real time.
            NotifyFoldPagePropertiesChanged();
            SaveData(true, false);
            ProgramRealTimeCheck();
            return true;
        }

        /// <summary>
        /// 切换页面类型：NORMAL 直接切换。
        /// 切换为 FOLD 时检测是否已有不支持的组件类型（图片/视频以外的组件）；
        /// 有则弹窗二次确认。确认时移除这些组件及因此变空的容器，取消则保持原状不变。
        /// </summary>
        private bool TrySwitchPageType(string newType)
        {
            var page = SelectedSceneListItem?.Page;
            if (page is null)
            {
                return false;
            }

            // Any type other than "FOLD" becomes NORMAL at once, with no widget cleanup and no
            // dialog.
            if (newType != "FOLD")
            {
                page.Type = "NORMAL";
                NLogHelper.LogInfo(LogModuleType.Program,
                    $"Fold page switch FOLD→NORMAL page={page.Name} uuid={SelectedSceneListItem.Uuid}");
                return true;
            }

            // Both page-level widgets and widgets inside containers are scanned; a container whose
            // Contents is null counts as having none.
            bool hasUnsupported =
                page.Widgets.Any(IsUnsupportedFoldWidget) ||
                page.WidgetContainers.SelectMany(c => c.Contents?.Widgets ?? Enumerable.Empty<WidgetData>())
                     .Any(IsUnsupportedFoldWidget);

            NLogHelper.LogInfo(LogModuleType.Program,
                $"[FoldPageTypeCombo] NORMAL→FOLD check hasUnsupported={hasUnsupported} widgets={page.Widgets.Count} containers={page.WidgetContainers.Count}");

            // With nothing unsupported, no dialog appears. The cleanup below still runs but
            // removes nothing, so the log reports "empty".
            if (hasUnsupported)
            {
                if (!ConfirmAndClearPageForFoldSwitch())
                {
                    NLogHelper.LogInfo(LogModuleType.Program, "[FoldPageTypeCombo] confirm dialog cancelled");
                    return false;
                }
            }

            // 快照：哪些容器在清理前已有内容
            var containersThatHadContent = page.WidgetContainers
                .Where(c => (c.Contents?.Widgets?.Count ?? 0) > 0)
                .Select(c => c.Uuid)
                .ToHashSet();

            // 遍历容器，移除所有不支持的组件
            int removedWidgetCount = 0;
            // Both loops enumerate ToList copies because removing from the live Widgets collection
            // while iterating it would throw.
            foreach (var container in page.WidgetContainers.ToList())
            {
                var widgets = container.Contents?.Widgets;
                foreach (var widget in (widgets ?? Enumerable.Empty<WidgetData>()).Where(IsUnsupportedFoldWidget).ToList())
                {
                    // Each widget's preview is disposed before removal, keyed by the widget UUID
                    // and its container's UUID.
                    PreviewManager.Instance.DisposeWidgetPreview(widget.Uuid.ToString(), container.Uuid.ToString());
                    container.Contents.Widgets.Remove(widget);
                    removedWidgetCount++;
                }
            }

            foreach (var widget in page.Widgets.Where(IsUnsupportedFoldWidget).ToList())
            {
                // Page-level widgets belong to no container, so their preview is disposed with an
                // empty container ID.
                PreviewManager.Instance.DisposeWidgetPreview(widget.Uuid.ToString(), "");
                page.Widgets.Remove(widget);
                removedWidgetCount++;
            }

            // 清理转换前有内容、现在变为空的容器，保留转换前本就为空的容器
            int removedContainerCount = 0;
            // Example: container A holds a picture and text, B holds only text, C is empty.
            // Afterwards A keeps its picture, B is emptied and removed, and C stays because it was
            // empty before.
            foreach (var container in page.WidgetContainers
                .Where(c => containersThatHadContent.Contains(c.Uuid) &&
                            (c.Contents?.Widgets?.Count ?? 0) == 0)
                .ToList())
            {
                PreviewManager.Instance.DisposeWidgetContainerPreview(container.Uuid.ToString());
                page.WidgetContainers.Remove(container);
                removedContainerCount++;
            }

            // 先赋值，再刷新选中状态，避免 ContainerSelected=null 时触发 RefreshBorder 读到异常态的瞬间
            page.Type = "FOLD";
            // Clearing the selected widget, container and text editor leaves no selection pointing
            // at a removed widget.
            SelectedWidgetItem = null;
            ContainerSelected = null;
            IsShowTextEdit = false;
            string conversionType = hasUnsupported ? "cleared" : "empty";
            NLogHelper.LogInfo(LogModuleType.Program,
                $"Fold page switch NORMAL→FOLD ({conversionType}) page={page.Name} uuid={SelectedSceneListItem.Uuid} removedWidgets={removedWidgetCount} removedContainers={removedContainerCount}");
            return true;
        }

        /// <summary>
        /// Only PICTURE and VIDEO pass, compared without regard to case. GIF, a null widget and a
        /// null Type all count as unsupported for fold pages.
        /// </summary>
        private static bool IsUnsupportedFoldWidget(WidgetData widget)
        {
            return !string.Equals(widget?.Type, MediaTypeEnum.PICTURE.ToString(), StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(widget?.Type, MediaTypeEnum.VIDEO.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 弹出确认对话框，返回用户是否确认切换（会清空页面）。
        /// </summary>
        private bool ConfirmAndClearPageForFoldSwitch()
        {
            // The two arguments are resource keys. The result only reports whether the user
            // confirmed; the method itself clears nothing.
            return _dialogService.Confirm(
                @"FoldEdit_SwitchToFoldConfirmTitle",
                @"FoldEdit_SwitchToFoldClearContent");
        }

        /// <summary>
        /// 正在导入节目
        /// </summary>
        public bool Importing
        {
            get => _importing;
            set
            {
                // There is no equality check, so every assignment raises a change notification.
                _importing = value;
                RaisePropertyChanged(nameof(Importing));
            }
        }

        /// <summary>
        /// Detaches from the previous task and looks up a task for the current program's UUID. A
        /// completed task is removed and reported at once. Otherwise the handler is attached to it.
        /// </summary>
        void UpdateImportTask()
        {
            if (ImportTask != null)
            {
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTaskEventHandler(ImportTask.TaskId, OnTaskChangedHandler);
            }

            var importTask = NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.FindTask(PlayListModel?.Uuid);
            if (importTask != null && importTask.Status.Equals(ProgramImportFromDeviceTaskStatus.COMPLETE))
            {
                ImportTask = null;
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(importTask);
                //已经处理完的结果，直接弹出提示信息
                ResultBox.Instance.ShowResult(string.Format(Base.Utils.Helper.ResourceDictionaryManager.GetResource("Program_Import_Success") , PlayListModel?.Name), ResultType.OK, 3);
                Importing = false;
            }
            else
            {
                ImportTask = importTask;
                if (importTask != null)
                {  //解决，改节目名称后，再进入编辑，旧的handler还在的问题，导致消息循环再次展示结果  start
                    // Removing before adding means a task never has this handler registered twice,
                    // which would show the result twice.
                    NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTaskEventHandler(importTask.TaskId, OnTaskChangedHandler);
                    //解决，改节目名称后，再进入编辑，旧的handler还在的问题，导致消息循环再次展示结果  end
                    NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.AddTaskEventHandler(importTask.TaskId, OnTaskChangedHandler);
                }
                // Importing is true for any found task whose status is not COMPLETE.
                Importing = importTask != null && !importTask.Status.Equals(ProgramImportFromDeviceTaskStatus.COMPLETE);
            }
        }

        /// <summary>
        /// Handles task updates. COMPLETE removes the task, reports success and, when the task
        /// belongs to the edited program, reloads it. FAIL keeps the task so its failure code can
        /// be shown.
        /// </summary>
        void OnTaskChangedHandler(object sender, ProgramImportFromDeviceTask e)
        {
            if (e.Status.Equals(ProgramImportFromDeviceTaskStatus.COMPLETE))
            {
                ImportTask = null;
                NormalSingleton<ProgramImportFromDeviceTaskManager>.Instance.RemoveTask(e);
                ResultBox.Instance.ShowResult(string.Format(Base.Utils.Helper.ResourceDictionaryManager.GetResource("Program_Import_Success"), PlayListModel?.Name), ResultType.OK, 3);
                Importing = false;
                // Reloads the program only when the finished task's program UUID matches the one
                // being edited, passing InitQtAction as the callback.
                if (PlayListModel?.Uuid == e.ProgramListData?.Uuid)//当前编辑节目的数据发生变化，则重新加载节目
                {
                    LoadParams(PlayListModel, 0, null, InitQtAction);
                }
            }
            else if (e.Status.Equals(ProgramImportFromDeviceTaskStatus.FAIL))
            {
                // The same task instance may already be set, in which case the setter raises
                // nothing, so ImportFailMessage is raised explicitly.
                ImportTask = e;
                RaisePropertyChanged(nameof(ImportFailMessage));
            }

        }
        /// <summary>
        /// 导入节目
        /// </summary>
        public ProgramImportFromDeviceTask ImportTask
        {
            get => _importTask;
            set
            {
                // ImportFailMessage is derived from ImportTask.FailCode, so it is raised whenever
                // SetProperty reports a change.
                if (SetProperty(ref _importTask, value))
                {
                    RaisePropertyChanged(nameof(ImportFailMessage));
                }
            }
        }

        /// <summary>
        /// 导入节目失败原因 converter
        /// </summary>
        public string ImportFailMessage => ImportTaskFailCodeToStringConverter.GetLocalizedMessage(ImportTask?.FailCode);

        /// <summary>
        /// （双击）选中区域
        /// </summary>
        public WidgetContainerData ContainerSelected
        {
            get => containerSelected;
            set
            {
                // Every assignment, including null and the same value, raises a change and calls
                // RefreshBorder.
                containerSelected = value;
                RaisePropertyChanged(nameof(ContainerSelected));
                RefreshBorder();
            }
        }

        /// <summary>
        /// Private backing event for the explicit IAiBeautifyPageDurationSource.DurationChanged,
        /// which adds and removes handlers on it.
        /// </summary>
        private event EventHandler AiBeautifyDurationChanged;

        public SceneData SelectedSceneListItem
        {
            get => _selectedSceneListItem;
            set
            {
                if (SetProperty(ref _selectedSceneListItem, value))
                {
                    // Fires only when the selected page actually changes, so duration listeners
                    // reread CurrentDurationMilliseconds for the new page.
                    AiBeautifyDurationChanged?.Invoke(this, EventArgs.Empty);
                    // 页面类型与普通页/折页状态随当前幻灯片切换刷新，确保下拉框的 UI 选中状态与真实模型一致
                    NotifyFoldPagePropertiesChanged();
                }
            }
        }

        long? IAiBeautifyPageDurationSource.CurrentDurationMilliseconds
        {
            // A missing or non-positive duration is reported as 10000 ms, so callers always get a
            // positive value while a scene is selected.
            get =>
                SelectedSceneListItem?.Duration == null || SelectedSceneListItem.Duration <= 0
                    ? 10000
                    : SelectedSceneListItem.Duration;
        }

        event EventHandler IAiBeautifyPageDurationSource.DurationChanged
        {
            add => AiBeautifyDurationChanged += value;
            remove => AiBeautifyDurationChanged -= value;
        }

        /// <summary>
        /// Fails with "NO_ACTIVE_PAGE" when no page is selected. Otherwise it writes Duration as
        /// given, without a range check and without raising DurationChanged.
        /// </summary>
        bool IAiBeautifyPageDurationSource.TrySetDurationMilliseconds(long duration, out string errorCode)
        {
            if (SelectedSceneListItem == null)
            {
                errorCode = "NO_ACTIVE_PAGE";
                return false;
            }

            // 此处不触发 DurationChanged，避免调用方与本视图模型之间循环同步
            SelectedSceneListItem.Duration = duration;
            errorCode = null;
            return true;
        }

        /// <summary>
        /// （双击）小窗口拖拽控件设置界面
        /// </summary>
        public WidContainerSettingControlViewModel WidContainerSettingControlViewModel
        {
            get => _widContainerSettingControlViewModel;
            set
            {
                // Callbacks are wired only when a different, non-null instance is set.
                if (SetProperty(ref _widContainerSettingControlViewModel, value) && value != null)
                {
                    SetupWidContainerSettingControlViewModel(value);
                }
            }
        }

        /// <summary>
        /// 配置舞台容器控制视图模型的通用回调
        /// </summary>
        private void SetupWidContainerSettingControlViewModel(WidContainerSettingControlViewModel vm)
        {
            // The lambdas read PlayListModel and DeviceModel when they are called, so a model
            // assigned later is still seen.
            vm.GetPlayListModelAction = () => PlayListModel;
            vm.GetDeviceModelAction = () => DeviceModel;

            // Returning false cancels the page change. With a null page the rules are reset
            // without saving; with a page, a failed or cancelled save stops the change first.
            vm.BeforePageChangeAsync = async (page, ct) =>
            {
                if (page is null)
                {
                    PlayListModel.Rules = string.Empty;
                    PlayListModel.RepeatCount = 1;
                }
                else
                {
                    UpdateLastPosition();
                    var exist = await SaveData(true, true, ct);
                    if (!exist || ct.IsCancellationRequested)
                    {
                        return false;
                    }

                    PlayListModel.Rules = string.Empty;
                    PlayListModel.RepeatCount = 1;
                }
                return true;
            };

            // The selection is cleared and voice playback is closed before the new page's scene
            // data is played.
            vm.OnPageChangedAction = (page) =>
            {
                SelectedSceneListItem = null;
                SelectedWidgetItem = null;
                ContainerSelected = null;
                VoiceClosedUnifiedHandler();
                SaveData(true);
                if (page is not null)
                {
                    PlaySceneDataFromPage(page);
                }
            };

            vm.OnPageAddedAction = (pageId, position) =>
            {
                InsertNewScene(pageId, position);
            };

            vm.OnPageDeletedAction = (pageId) =>
            {
                StopMediaPlayAction();
                // Only the first scene with the matching PageId is removed, and the context change
                // is raised before the removal.
                var deleteItem = PlayListModel.SceneItems.FirstOrDefault(item => item.PageId == pageId);
                if (deleteItem != null)
                {
                    RaisePlayListContextChanged();
                    PlayListModel.SceneItems.Remove(deleteItem);
                }
            };

            vm.OnPageCopiedAction = (pageId) =>
            {
                // If no scene has the copied PageId, SelectSceneData is set to null.
                SelectSceneData = PlayListModel.SceneItems.FirstOrDefault(item => item.PageId == pageId);
                RaisePlayListContextChanged();
                EnsureSelectedSceneVisible();
            };

            vm.UpdateDeviceRelatedProgramsAction = (uuid, name) =>
            {
                UpdateDeviceRelatedPrograms(uuid, name);
            };

            vm.OnPageOrderChangedAction = () =>
            {
                RaisePlayListContextChanged();
            };

            vm.OnPlayListModelUpdatedAction = (model) =>
            {
                // Goes through the PlayListModel setter, so a new model gets the full reset,
                // import sync and size push.
                PlayListModel = model;
            };
        }

        /// <summary>
        /// 选中项
        /// </summary>
        public WidgetData SelectedWidgetItem
        {
            get => _selectedWidget;
            set
            {
                // SelectWidgetChanged runs only when a different widget instance is stored.
                if (!ReferenceEquals(_selectedWidget, value) && SetProperty(ref _selectedWidget, value))
                {
                    SelectWidgetChanged(_selectedWidget);
                }
            }
        }

        /// <summary>
        /// 是否用户自由布局
        /// </summary>
        public bool IsUserCustomerLayout
        {
            get => _isUserCustomerLayout;
            set
            {
                _isUserCustomerLayout = value;

                // This reads as !((custom && count == 0) || count > 0). Custom layout with no
                // containers, or any page with containers, gives false. A non-custom empty page,
                // or no page at all, gives true.
                IsShowNoWid = _isUserCustomerLayout && SelectedSceneListItem?.Page?.WidgetContainers?.Count == 0 || SelectedSceneListItem?.Page?.WidgetContainers?.Count > 0 ? false : true;
                RaisePropertyChanged(nameof(IsUserCustomerLayout));
            }
        }

        /// <summary>
        /// 是否显示无容器
        /// </summary>
        public bool IsShowNoWid
        {
            get => _isShowNoWid;
            set
            {
                _isShowNoWid = value;
                RaisePropertyChanged(nameof(IsShowNoWid));
            }
        }

        #region 布局选项

        /// <summary>
        /// 当前界面
        /// </summary>
        public UserControl CurrentControl
        {
            get => _currentControl;
            set
            {
                // This and the other layout setters have no equality check, so each assignment
                // raises its change notification.
                _currentControl = value;
                RaisePropertyChanged(nameof(CurrentControl));
            }
        }

        /// <summary>
        /// 媒体显示
        /// </summary>
        public bool MediumVisibility
        {
            get => _mediumVisibility;
            set
            {
                _mediumVisibility = value;
                RaisePropertyChanged(nameof(MediumVisibility));
            }
        }

        /// <summary>
        /// 媒体导入
        /// </summary>
        public bool MediumImportVisibility
        {
            get => _mediumImportVisibility;
            set
            {
                _mediumImportVisibility = value;
                RaisePropertyChanged(nameof(MediumImportVisibility));
            }
        }

        /// <summary>
        /// 没找到媒体文件
        /// </summary>
        public bool NoFindMediumVisibility
        {
            get => _noFindMediumVisibility;
            set
            {
                _noFindMediumVisibility = value;
                RaisePropertyChanged(nameof(NoFindMediumVisibility));
            }
        }

        /// <summary>
        /// 左侧画布布局
        /// </summary>
        public bool CanvasPanelVisibility
        {
            get => _canvasPanelVisibility;
            set
            {
                _canvasPanelVisibility = value;
                RaisePropertyChanged(nameof(CanvasPanelVisibility));
            }
        }

        /// <summary>
        /// 顶部布局头部
        /// </summary>
        public bool LayoutHeaderVisibility
        {
            get => _layoutHeaderVisibility;
            set
            {
                _layoutHeaderVisibility = value;
                RaisePropertyChanged(nameof(LayoutHeaderVisibility));
            }
        }

        /// <summary>
        /// 顶部媒体头部
        /// </summary>
        public bool MediumHeaderVisibility
        {
            get => _mediumHeaderVisibility;
            set
            {
                _mediumHeaderVisibility = value;
                RaisePropertyChanged(nameof(MediumHeaderVisibility));
            }
        }

        /// <summary>
        /// 自定义布局列表
        /// </summary>
        public ObservableCollection<LayoutBorderModel> CustomLayoutBorders
        {
            get => customLayoutBorders;
            set
            {
                // Replacing the collection raises a change notification; adding items to the
                // existing collection does not go through this setter.
                customLayoutBorders = value;
                RaisePropertyChanged(nameof(CustomLayoutBorders));
            }
        }

        /// <summary>
        /// 添加自定义布局
        /// </summary>
        public Action<LayoutBorderModel, bool> AddLayoutBorderAction { get; set; }

        /// <summary>
        /// 添加自定义布局之后的回调
        /// </summary>
        public Action AfterLayoutBorderAction { get; set; }

        /// <summary>
        /// 打开界面，需要对qt进行操作
        /// </summary>
        public Action InitQtAction { get; set; }

        #endregion

    }
}
