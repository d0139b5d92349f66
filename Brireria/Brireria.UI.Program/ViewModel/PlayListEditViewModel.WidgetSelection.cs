/*
 * Writes the selected scene back into the playlist model and stores it, keeps page play durations
 * in step with widget changes, wires the right-hand property panel when a widget is selected, and
 * adds dropped widgets to areas. SaveDataCore runs a fixed sequence: renumber widget z-order, swap
 * the edited scene into SceneItems, recompute the page duration unless one of four "changing"
 * flags is set, normalize repeat counts, store through UpdatePlayList, sync the device-related
 * program, then fire the scene-changed callbacks. Page durations are recomputed through
 * RecalculateSelectedScenePageDurationByCapability, which SaveDataCore, the property-panel
 * callback and the preview callback OnWidgetDurationCallback all call. Batch adds run the
 * per-widget core for each result and finalize only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BLL.Program;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.ViewModel.RightProperty;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View.RightProperty;
using unvell.ReoGrid;
using BaseModel = Brireria.UI.Common.ViewModel.UiDeviceSelectedViewModel;
using Brireria.Core.ProgramImport;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : BaseModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Each step depends on the one before it. The scene is replaced before the duration is
        /// recomputed, and the change callbacks and AiResize are notified only after UpdatePlayList
        /// has written the model and the device sync has run.
        /// </summary>
        private void SaveDataCore(bool checkCurrentPage = true, bool recalculatePageDuration = true)
        {
            if (playListModel == null)
                return;

            // Computed before the null check below, so it still updates when no scene is selected.
            // With no page, both Count comparisons are false and IsShowNoWid is true. With a
            // custom layout and zero containers it is false. With any containers it is false.
            IsShowNoWid = !(IsUserCustomerLayout && SelectedSceneListItem?.Page?.WidgetContainers?.Count == 0) &&
                          !(SelectedSceneListItem?.Page?.WidgetContainers?.Count > 0);
            // With no selected scene, nothing is stored and no callbacks fire.
            if (_selectedSceneListItem == null)
                return;

            if (checkCurrentPage)
            {
                // The scene is matched by page name, not by Uuid. If two pages share a name, the
                // first one in SceneItems is used.
                var curScene = playListModel.SceneItems.FirstOrDefault(r => r.Page.Name.Equals(_selectedSceneListItem.Page.Name));
                if (curScene == null)
                    return;

                if (containerSelected != null)
                {
                    // The index is found in curScene's container list and then used on the
                    // selected item's container list.
                    var containerIndex = curScene.Page.WidgetContainers.IndexOf(containerSelected);
                    if (containerIndex != -1)
                    {
                        // If Contents is null, the lifted Count is null and the comparison is
                        // false, so the loop does not run.
                        for (int i = 0; i < curScene.Page.WidgetContainers[containerIndex].Contents?.Widgets.Count; i++)
                        {
                            var widgetTmp = curScene.Page.WidgetContainers[containerIndex].Contents.Widgets[i];
                            if (widgetTmp != null)
                            {
                                // ZOrder is renumbered from list position, starting at 1. Three
                                // widgets become 1, 2, 3. A null entry is skipped but still uses
                                // up its number.
                                widgetTmp.ZOrder = i + 1;
                            }
                        }
                        // Removing and then inserting at the same index puts containerSelected
                        // into the slot the old container held.
                        _selectedSceneListItem.Page.WidgetContainers.RemoveAt(containerIndex);
                        _selectedSceneListItem.Page.WidgetContainers.Insert(containerIndex, containerSelected);
                    }
                }
                
                var index = playListModel.SceneItems.IndexOf(curScene);
                if (index >= 0 && index < playListModel.SceneItems.Count)
                {
                    // Rules is captured before the swap. It is restored afterwards only if the
                    // swap changed it and the captured value was not empty.
                    string originalRules = _selectedSceneListItem.Rules;
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长：SaveData - 保存前 Rules = {originalRules}，准备替换 SceneItems[{index}]");
                    
                    // The selected item replaces the stored scene at the same position, so the
                    // page order in SceneItems does not change.
                    playListModel.SceneItems.RemoveAt(index);
                    playListModel.SceneItems.Insert(index, _selectedSceneListItem);
                    
                    // 检查 Rules 是否被修改（防止在替换时被默认值覆盖）
                    if (_selectedSceneListItem.Rules != originalRules && !string.IsNullOrEmpty(originalRules))
                    {
                        NLogHelper.LogWarn(LogModuleType.PlayScreen, $"播放时长：SaveData - 检测到 Rules 在替换后被覆盖，从 {_selectedSceneListItem.Rules} 恢复为 {originalRules}");
                        _selectedSceneListItem.Rules = originalRules;
                    }
                    
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长：SaveData - 替换后 Rules = {_selectedSceneListItem.Rules}");
                }
            }

            // 组件播放时长变更：当组件发生变化时，重新计算并更新当前页面的播放时长
            // ⚠️ 注意：初始化时不应该调用重算，防止保存的时长被覆盖
            // ⚠️ 注意：手动修改 Duration、切换规则、修改页面次数时，不应该触发重新计算
            if (SelectedSceneListItem != null)
            {
                // The fallbacks, including "TIMES" for rules, only feed the log messages below and
                // are never written back.
                var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                var sceneUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                var rules = SelectedSceneListItem?.Rules ?? "TIMES";
                var currentDuration = SelectedSceneListItem?.Duration;
                var currentCalcDuration = SelectedSceneListItem?.CalculatedDuration;

                // The recompute runs only when all four flags are clear. While a scene is
                // initializing, or while Duration, rules or repeat count are being edited by hand,
                // the current values are kept.
                if (!_isSceneInitializing && !_isRulesChanging && !_isRepeatCountChanging && !_isDurationChanging)
                {
                    NLogHelper.LogInfo($"播放时长：SaveData - 组件变化触发重算 - 页面: {pageName} (UUID: {sceneUuid}), 规则: {rules}, 当前Duration: {currentDuration}ms, 当前CalculatedDuration: {currentCalcDuration}ms");

                    RecalculateSelectedScenePageDurationByCapability();

                    // 通知总时长更新
                    PlayListModel?.NotifyTotalDurationChanged();

                    var newDuration = SelectedSceneListItem?.Duration;
                    var newCalcDuration = SelectedSceneListItem?.CalculatedDuration;
                    NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 组件变化重算完成 - 页面: {pageName} (UUID: {sceneUuid}), Duration: {currentDuration}ms -> {newDuration}ms, CalculatedDuration: {currentCalcDuration}ms -> {newCalcDuration}ms");
                }
                else
                {
                    // Each flag that is set gets its own log line, and the reasons are then joined
                    // into one summary line.
                    var reasons = new List<string>();
                    if (_isSceneInitializing)
                    {
                        reasons.Add("场景正在初始化");
                        NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {sceneUuid}), 原因: 场景正在初始化（_isSceneInitializing=true），保持页面时长: {currentDuration}ms");
                    }
                    if (_isDurationChanging)
                    {
                        reasons.Add("页面时长正在手动修改");
                        NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {sceneUuid}), 原因: 页面时长正在手动修改（_isDurationChanging=true），保持用户设置的值: {currentDuration}ms");
                    }
                    if (_isRulesChanging)
                    {
                        reasons.Add("规则正在切换");
                        NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {sceneUuid}), 原因: 规则正在切换（_isRulesChanging=true），保持用户设置的值: {currentDuration}ms");
                    }
                    if (_isRepeatCountChanging)
                    {
                        reasons.Add("页面次数正在修改");
                        NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 跳过重算 - 页面: {pageName} (UUID: {sceneUuid}), 原因: 页面次数正在修改（_isRepeatCountChanging=true），保持已计算的值: {currentCalcDuration}ms");
                    }
                    NLogHelper.LogInfo(LogModuleType.PlayScreen, $"播放时长：SaveData - 跳过重算汇总 - 页面: {pageName} (UUID: {sceneUuid}), 跳过原因: {string.Join(", ", reasons)}");
                }
            }

            if (playListModel != null)
            {
                // Repeat counts are normalized across the whole playlist, not only the selected
                // page, just before it is stored.
                Brireria.Core.Program.Utils.NormalizeWidgetRepeatCount(playListModel);
            }

            // A failed store is only logged. The device sync and the change callbacks below still
            // run.
            if (UpdatePlayList() == false)
            {
                NLogHelper.LogInfo(LogModuleType.Program, "实时更新节目数据失败");
            }

            // The device-related sync is skipped only when all six conditions hold: a program
            // switch is loading, suppression is off, all three related flags are true and a device
            // is set. Any other combination syncs.
            if (_programSwitchLoadInProgress
                && !_suppressDeviceRelatedProgramOnSave
                && isSelectRelated && isLoadRelated && isErrorRelated
                && DeviceModel != null)
            {
                NLogHelper.LogDebug("保存节目跳过关联更新：节目切换加载中（至 ApplicationIdle 后解除）");
            }
            else
            {
                SyncDeviceRelatedProgramAfterContentChange("保存节目");
            }

            UpdateJtProgramProtocol();
            _sceneDataChanged?.Invoke();
            // Logs the thread id and whether the call is on the WPF dispatcher thread, around the
            // second callback.
            NLogHelper.LogDebug(LogModuleType.ImageEditDiag, $"[ImageEditDiag] SaveDataCore invoke sceneQtChanged prog={playListModel.Uuid} tid={Environment.CurrentManagedThreadId} ui={Application.Current?.Dispatcher.CheckAccess() ?? false}");
            _sceneDataQtChanged?.Invoke();
            NLogHelper.LogDebug(LogModuleType.ImageEditDiag, $"[ImageEditDiag] SaveDataCore sceneQtChanged returned prog={playListModel.Uuid}");
            // AiResize is told about a canvas edit only outside scene initialization.
            if (!_isSceneInitializing)
                AiResize.OnCanvasEdited();
        }
        /// <summary>
        /// 同步节目数据
        /// </summary>
        private bool UpdatePlayList()
        {
            if (playListModel == null)
                return false;

            // The stored copy is read by Uuid, and its Name, plus JTProgramId when both objects
            // are JT playlists, is copied in. This way the write keeps those stored values instead
            // of the editor's.
            var temp = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(playListModel.Uuid);
            if (temp != null)
            {
                playListModel.Name = temp.Name;
            }
            if (playListModel is JtPlayListData jtListModel && temp is JtPlayListData temp2)
            {
                jtListModel.JTProgramId = temp2.JTProgramId;
            }
            // Returns the service result. It returns false without calling the service when there
            // is no model.
            return NormalSingleton<global::BLL.Program.PlayListService>.Instance.UpdatePlayList(playListModel);
        }

        /// <summary>
        /// Invoked at the end of a successful selection. It is not invoked when the widget or its
        /// Type is null.
        /// </summary>
        public Action<WidgetData> OnSelectWidgetChanged { get; set; }
        /// <summary>
        /// 组件选中事件
        /// </summary>
        /// <param name="widget">组件</param>
        private void SelectWidgetChanged(WidgetData widget)
        {
            // Suppression begins before the core runs, and its end is scheduled in finally, so it
            // is released even if the core throws.
            AiResize.BeginSuppressCanvasEditHide();
            try
            {
                SelectWidgetChangedCore(widget);
            }
            finally
            {
                AiResize.ScheduleEndSuppressCanvasEditHide();
            }
        }

        private void SelectWidgetChangedCore(WidgetData widget)
        {
            // A null widget or a widget without Type clears the property panel and leaves the
            // preview selection untouched.
            if (widget == null || widget.Type == null)
            {
                //右侧属性控件清空赋值
                CurrentControl = null;
                return;
            }

            HideTextEdit();
            var widgetPreview = PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString());

            // The panel is obtained from the shared manager, which receives the real-time check,
            // the JT flag and SetTextAction.
            CurrentControl = RightPropertyControlManager.Instance.GetOrCreatePropertyControl(widget, ProgramRealTimeCheck, ProgramType.IsJtProgram(), SetTextAction);
            if (CurrentControl != null)
            {
                // Callbacks are wired only when the panel's DataContext is a
                // WidgetPropertyBaseViewModel. Otherwise the panel is shown without save, delete
                // or duration hooks.
                var viewModel = CurrentControl.DataContext as WidgetPropertyBaseViewModel;
                if (viewModel != null)
                {
                    viewModel.OnSetDeviceModel(DeviceModel);
                    viewModel.SelectWidgetContainer = containerSelected;
                    viewModel.SelectWidget = widget;
                    viewModel.ResisterSaveCallBack(() => { SaveData(true, false); });
                    viewModel.OnDeleteWidgetAction = (deleteWidget) =>
                    {
                        // containerSelected is read when the lambda runs, not when it is created,
                        // so a delete targets whatever container is selected at that moment.
                        DeleteWidgetById(deleteWidget.Uuid.ToString(), containerSelected);
                        ProgramRealTimeCheck();
                    };

                    // 设置组件播放时长变更回调：当组件播放时长发生变化时，重新计算并更新当前页面的播放时长
                    viewModel.OnWidgetDurationChangedCallback = (recalculate) =>
                    {
                        // A false argument does nothing. A true one recomputes and refreshes
                        // displays but never saves the scene.
                        if (recalculate)
                        {
                            // 只重新计算，不保存
                            if (SelectedSceneListItem != null)
                            {
                                var oldPageDuration = SelectedSceneListItem.Duration;
                                var oldCalcDuration = SelectedSceneListItem.CalculatedDuration;
                                var pageName = SelectedSceneListItem.Page?.Name ?? "未知页面";
                                var sceneUuid = SelectedSceneListItem.Uuid;
                                var rules = SelectedSceneListItem.Rules ?? "TIMES";

                                NLogHelper.LogInfo($"播放时长：组件播放时长变更回调 - 页面: {pageName} (UUID: {sceneUuid}), 规则: {rules}, 原Duration: {oldPageDuration}ms, 原CalculatedDuration: {oldCalcDuration}ms, 开始重新计算");
                                RecalculateSelectedScenePageDurationByCapability();

                                var newPageDuration = SelectedSceneListItem.Duration;
                                var newCalcDuration = SelectedSceneListItem.CalculatedDuration;
                                NLogHelper.LogDebug($"播放时长：组件播放时长变更回调 - 计算完成，Duration: {oldPageDuration}ms -> {newPageDuration}ms，CalculatedDuration: {oldCalcDuration}ms -> {newCalcDuration}ms");
                                
                                // 强制触发 PropertyChanged 事件，确保 UI 及时更新
                                if (SelectedSceneListItem.Duration != oldPageDuration && SelectedSceneListItem.Duration.HasValue)
                                {
                                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长：组件播放时长变更回调 - 页面播放时长已更新: {oldPageDuration}ms -> {newPageDuration}ms，强制触发 PropertyChanged 事件");
                                    // Assigning null and then the saved value produces two real
                                    // value changes. A setter that notifies only on a different
                                    // value therefore still notifies bound views.
                                    var tempDuration = SelectedSceneListItem.Duration;
                                    SelectedSceneListItem.Duration = null;
                                    SelectedSceneListItem.Duration = tempDuration;
                                }
                                if (SelectedSceneListItem.CalculatedDuration != oldCalcDuration)
                                {
                                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长：组件播放时长变更回调 - CalculatedDuration 已更新: {oldCalcDuration}ms -> {newCalcDuration}ms");
                                    // A CalculatedDuration change is announced as a change of the
                                    // whole SelectedSceneListItem.
                                    RaisePropertyChanged(nameof(SelectedSceneListItem));
                                }

                                // 仅更新总时长（不重复保存场景）
                                PlayListModel?.NotifyTotalDurationChanged();
                                NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长：组件播放时长变更回调 - 已更新节目总时长显示，当前页面播放时长: {newPageDuration}ms，CalculatedDuration: {newCalcDuration}ms");
                            }
                        }
                    };
                }
            }
            widgetPreview?.SetWidgetSelect(true);

            OnSelectWidgetChanged?.Invoke(widget);
        }

        /// <summary>
        /// 播放时长回调处理方法
        /// 预览窗口通过回调通知UI，实时更新组件的播放时长
        /// </summary>
        public void OnWidgetDurationCallback(DurationCallbackData callbackData)
        {
            try
            {
                // Preview callbacks arrive outside the editor's own flow, so every early exit
                // returns quietly after logging.
                if (callbackData == null)
                {
                    NLogHelper.LogWarn(LogModuleType.PlayScreen, "播放时长回调：回调数据为空");
                    return;
                }

                // Without a device that supports page duration, nothing is written back, not even
                // the widget's own duration.
                if (_deviceModel == null || !_deviceModel.IsSupportPageDuration())
                {
                    NLogHelper.LogDebug(
                        $"播放时长回调：设备不支持页面按时长播放，跳过预览对组件与页面时长的回写，callbackId={callbackData.Id}, callbackType={callbackData.Type}, callbackDuration={callbackData.Duration}ms");
                    return;
                }

                // 获取对应的组件数据并更新
                // UpdateWidgetDuration 会返回更新后的组件数据（如果找到并成功更新），否则返回 null
                var widgetData = MediaWidgetBase.UpdateWidgetDuration(callbackData);
                // The page is recomputed only after UpdateWidgetDuration returns the widget it
                // changed.
                if (widgetData == null)
                {
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长回调：未找到或未更新组件，跳过页面时长重新计算");
                    return;
                }

                if (SelectedSceneListItem?.Page == null)
                {
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长回调：当前未选中页面，跳过页面时长重新计算");
                    return;
                }

                var isInSelectedPage = false;
                // Membership is tested by Uuid string equality, first in the containers and then
                // in widgets attached directly to the page.
                if (SelectedSceneListItem.Page.WidgetContainers != null &&
                    SelectedSceneListItem.Page.WidgetContainers.Any(container =>
                        container?.Contents?.Widgets != null &&
                        container.Contents.Widgets.Any(w => w.Uuid.ToString() == widgetData.Uuid.ToString())))
                {
                    isInSelectedPage = true;
                }

                var isLegacyInPage = false;
                if (SelectedSceneListItem.Page.Widgets != null && SelectedSceneListItem.Page.Widgets.Count > 0)
                {
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长回调：检测到页面 {SelectedSceneListItem.Page?.Name} 存在直接挂载的媒体（Page.Widgets 数量: {SelectedSceneListItem.Page.Widgets.Count}），这可能是来自旧版本的数据");
                    isLegacyInPage = SelectedSceneListItem.Page.Widgets.Any(w => w.Uuid.ToString() == widgetData.Uuid.ToString());
                }

                // A widget on another page still has its own duration updated above, but its page
                // is not recomputed here.
                if (isInSelectedPage || isLegacyInPage)
                {
                    var oldPageDuration = SelectedSceneListItem.Duration;
                    var oldCalcDuration = SelectedSceneListItem.CalculatedDuration;
                    var isJtProgram = ProgramType.IsJtProgram();
                    var pageName = SelectedSceneListItem.Page?.Name ?? "未知页面";
                    var sceneUuid = SelectedSceneListItem.Uuid;
                    var rules = SelectedSceneListItem.Rules ?? "TIMES";
                    
                    NLogHelper.LogInfo($"播放时长：预览回调 - 页面: {pageName} (UUID: {sceneUuid}), 规则: {rules}, 原Duration: {oldPageDuration}ms, 原CalculatedDuration: {oldCalcDuration}ms, JT节目: {isJtProgram}");
                    RecalculateSelectedScenePageDurationByCapability();

                    var newPageDuration = SelectedSceneListItem.Duration;
                    var newCalcDuration = SelectedSceneListItem.CalculatedDuration;
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长回调：已重新计算页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 的播放时长，Duration: {oldPageDuration}ms -> {newPageDuration}ms，CalculatedDuration: {oldCalcDuration}ms -> {newCalcDuration}ms");
                    
                    // Unlike the property-panel callback, this path always raises the change,
                    // whether or not the values moved.
                    RaisePropertyChanged(nameof(SelectedSceneListItem));
                    PlayListModel?.NotifyTotalDurationChanged();
                }
                else
                {
                    NLogHelper.LogDebug(LogModuleType.PlayScreen, $"播放时长回调：组件 {widgetData.Uuid} 不在当前选中的页面中，跳过页面时长重新计算");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown.
                NLogHelper.LogError(LogModuleType.PlayScreen, "播放时长回调：处理失败", ex);
            }
        }

        /// <summary>
        /// 组件播放时长变更或切换规则时调用统一方法重算（统一入口）：
        /// Duration 规则且设备支持页面按时长播放时，刷新 Duration 与 CalculatedDuration；
        /// 其他情况只写入 CalculatedDuration。
        /// </summary>
        private void RecalculateSelectedScenePageDurationByCapability()
        {
            if (SelectedSceneListItem == null)
                return;

            var isJtProgram = ProgramType.IsJtProgram();
            // Both Duration and CalculatedDuration are refreshed only when the page uses a
            // duration rule and the device supports page duration. Every other case writes only
            // CalculatedDuration.
            if (Brireria.Core.Program.Utils.IsDurationRule(SelectedSceneListItem.Rules) && _deviceModel != null && _deviceModel.IsSupportPageDuration())
            {
                // Duration 规则：刷新 Duration 与 CalculatedDuration
                Brireria.Core.Program.Utils.RecalculatePageDurationAndOverride(SelectedSceneListItem, isJtProgram);
                return;
            }

            // 非 Duration 规则或设备不支持页面按时长播放：只写入 CalculatedDuration
            Brireria.Core.Program.Utils.RecalculatePageDurationCalcOnly(SelectedSceneListItem, isJtProgram);
        }

        /// <summary>
        /// 添加组件到区域
        /// </summary>
        /// <param name="result">添加结果</param>
        public void OnAddWidgetToArea(AddWidgetResult result)
        {
            // Finalization runs only when the core reports that the widget was added.
            if (AddWidgetToAreaCore(result))
                FinalizeAddWidgetToArea();
        }

        public void OnAddWidgetBatchToArea(List<AddWidgetResult> windows)
        {
            // A null or empty list changes nothing and logs nothing.
            if (windows == null || windows.Count == 0)
                return;
            Brireria.Base.Log.NLogHelper.LogInfo($"[MultiWindowDrop] 批量建窗: windows={windows.Count}（收尾保存合并为一次）");
            int added = 0;
            foreach (var win in windows)
            {
                // Each result is added on its own, so one failure does not stop the rest. With
                // three windows and two successes, added is 2 and finalization runs once. With no
                // successes it does not run.
                if (AddWidgetToAreaCore(win))
                    added++;
            }
            if (added > 0)
                FinalizeAddWidgetToArea();
        }

    }
}
