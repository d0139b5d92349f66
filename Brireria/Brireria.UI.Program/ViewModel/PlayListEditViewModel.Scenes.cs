/*
 * Handles the scene (page) that is selected in the playlist editor and the layout commands that
 * act on it. InitSceneDataImpl makes a SceneData the selected item, subscribes
 * SelectedSceneListItemPropertyChanged and CurrentPagePropertyChanged, and sets empty or unknown
 * Rules to TIMES. It then disposes every preview and rebuilds widget previews, unless addPreview
 * is false or the page is AiBeautify Ready. When Duration, RepeatCount or Rules change, the
 * handler saves and refreshes totals; the _isDurationChanging, _isRulesChanging and
 * _isRepeatCountChanging flags are raised around SaveData so CalculatedDuration notifications
 * raised during the save are ignored. OnAddMediaToEditArea replaces the page's containers with a
 * chosen layout, and AddBlankWindowToCanvas appends one half-canvas container.
 */
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device.Model;
using Brireria.Core.Program;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using Brireria.UI.Program.ViewModel;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using unvell.ReoGrid.Graphics;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Brireria.UI.Common.View;
using Brireria.UI.Program.AiBeautify.Editor;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost,IAiOverlayHost,
    IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Subscribed to the selected SceneData by InitSceneDataImpl. Before the switch it returns
        /// early for CalculatedDuration while a Rules or Duration change is being processed, so
        /// notifications raised by SaveData inside those cases do nothing.
        /// </summary>
        private void SelectedSceneListItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any exception thrown in the handler is logged below and not passed back to whatever
            // raised PropertyChanged.
            try
            {
                // 如果是播放规则改变引起的，跳过CalculatedDuration更新
                if (_isRulesChanging && e.PropertyName == "CalculatedDuration")
                {
                    NLogHelper.LogInfo(LogModuleType.PlayList, "[SelectedSceneListItemPropertyChanged] 播放规则改变中，跳过CalculatedDuration更新", "SelectedSceneListItemPropertyChanged");
                    return;
                }
                
                // 防止循环更新
                if (_isDurationChanging && e.PropertyName == "CalculatedDuration")
                {
                    NLogHelper.LogInfo(LogModuleType.PlayList, "[SelectedSceneListItemPropertyChanged] Duration正在修改中，跳过CalculatedDuration更新", "SelectedSceneListItemPropertyChanged");
                    return;
                }
                
                // Only Duration, RepeatCount and Rules are handled; any other property name,
                // including CalculatedDuration when no flag is set, falls through with no action.
                switch (e.PropertyName)
                {
                    case "Duration":
                    {
                        // 防止循环更新
                        if (_isDurationChanging)
                        {
                            // Reentry guard: if Duration is raised again while this case is still
                            // running, the nested call returns without saving a second time.
                            return;
                        }
                        // Set before SaveData so the early CalculatedDuration check above swallows
                        // notifications from the save; the finally clears it even when a step
                        // throws.
                        _isDurationChanging = true;
                        try
                        {
                            var manualDuration = SelectedSceneListItem?.Duration;
                            var pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                            var pageUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                            var rules = SelectedSceneListItem?.Rules ?? "TIMES";
                            var calculatedDuration = SelectedSceneListItem?.CalculatedDuration;
                            NLogHelper.LogInfo($"播放时长：用户手动修改Duration - 页面: {pageName} (UUID: {pageUuid}), 规则: {rules}, 新Duration: {manualDuration}ms, CalculatedDuration: {calculatedDuration}ms", "SelectedSceneListItemPropertyChanged");
                            
                            // Order matters: widget durations are pushed first so SaveData
                            // persists them, then bindings are refreshed, then the total and the
                            // AiBeautify duration listeners are notified.
                            SetJtProgramWidgetDuration();
                            SaveData(true);
                            RaisePropertyChanged("SelectedSceneListItem");
                            PlayListModel?.NotifyTotalDurationChanged();
                            AiBeautifyDurationChanged?.Invoke(this, EventArgs.Empty);
                            NLogHelper.LogInfo(LogModuleType.PlayList, $"播放时长：用户手动修改Duration完成 - 页面: {pageName} (UUID: {pageUuid}), Duration已保存: {manualDuration}ms", "SelectedSceneListItemPropertyChanged");
                        }
                        finally
                        {
                            _isDurationChanging = false;
                        }
                        break;
                    }
                    case "RepeatCount":
                    {
                        // With no selected item, nothing is saved and the total is not notified.
                        if (SelectedSceneListItem == null)
                            break;
                        var pageRepeatCount = SelectedSceneListItem.RepeatCount;
                        NLogHelper.LogDebug(LogModuleType.PlayList, $"播放时长：页面次数变更 - 页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 页面次数已修改为: {pageRepeatCount}，保持 CalculatedDuration 不变（不重新计算）", "SelectedSceneListItemPropertyChanged");

                        // The flag covers only SaveData and the refresh and is cleared in finally;
                        // the total-duration notification runs after it is cleared.
                        _isRepeatCountChanging = true;
                        try
                        {
                            SaveData(true);
                            RaisePropertyChanged("SelectedSceneListItem");
                        }
                        finally
                        {
                            _isRepeatCountChanging = false;
                        }
                        PlayListModel?.NotifyTotalDurationChanged();
                        break;
                    }
                    // The when guard means that with no selected item the Rules case does not
                    // match and the change is ignored.
                    case "Rules" when SelectedSceneListItem != null:
                    {
                        var ruleBefore = SelectedSceneListItem.Rules;
                        // Taken from the sender when it is a SceneData and used only in the log
                        // message; it is null for any other sender.
                        var rules = e.PropertyName == "Rules" && sender is SceneData sd ? sd.Rules : null;
                        // Only a DURATION rule (compared case-insensitively through ToUpper) goes
                        // through ConvertRuleForDevice with IsSupportPageDuration. A different
                        // result is written back to the item and becomes the value that is kept
                        // after the save.
                        if (!string.IsNullOrWhiteSpace(ruleBefore) && ruleBefore.ToUpper() == "DURATION") 
                        {
                            var convertedRule = Brireria.Core.Program.Utils.ConvertRuleForDevice(ruleBefore, IsSupportPageDuration);
                            if (convertedRule != ruleBefore)
                            {
                                NLogHelper.LogDebug(LogModuleType.PlayList, $"播放规则：用户选择按时长播放，根据IsSupportPageDuration({IsSupportPageDuration})转换规则: {ruleBefore} -> {convertedRule}", "SelectedSceneListItemPropertyChanged");
                                ruleBefore = convertedRule;
                                SelectedSceneListItem.Rules = convertedRule;
                            }
                        }
                        NLogHelper.LogDebug($"播放时长：页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) 规则已切换: {rules} -> {ruleBefore}，保持用户已设置的值（不重新计算）", "SelectedSceneListItemPropertyChanged");
                        
                        // 切换规则时设置标志，防止CalculatedDuration的PropertyChanged事件触发重新计算
                        _isRulesChanging = true;
                        // Duration and CalculatedDuration are not recalculated on a rule switch;
                        // only the rule is saved and the total refreshed.
                        try
                        {
                            // 播放规则切换时，保持用户设置的Duration和CalculatedDuration不变，不重新计算
                            try
                            {
                                NLogHelper.LogDebug(LogModuleType.PlayList, $"播放时长：保存前检查 - SelectedSceneListItem.Rules = {SelectedSceneListItem.Rules}", "SelectedSceneListItemPropertyChanged");
                                // After the save, a Rules value that differs from ruleBefore is
                                // put back, unless ruleBefore is null or empty, so the rule the
                                // user chose stays in place.
                                SaveData(true);
                                NLogHelper.LogDebug(LogModuleType.PlayList, $"播放时长：保存后检查 - SelectedSceneListItem.Rules = {SelectedSceneListItem.Rules}", "SelectedSceneListItemPropertyChanged");
                                // 如果Rules被错误覆盖，强制恢复
                                if (SelectedSceneListItem.Rules != ruleBefore && !string.IsNullOrEmpty(ruleBefore))
                                {
                                    NLogHelper.LogWarn(LogModuleType.PlayList, $"播放时长：检测到 Rules 被错误覆盖，从 {SelectedSceneListItem.Rules} 恢复为 {ruleBefore}", "SelectedSceneListItemPropertyChanged");
                                    SelectedSceneListItem.Rules = ruleBefore;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed save is logged and swallowed; the finally still clears
                                // _isRulesChanging and the total is still notified.
                                NLogHelper.LogError(LogModuleType.PlayList, "保存场景数据失败", ex, "SelectedSceneListItemPropertyChanged");
                            }
                        }
                        finally
                        {
                            _isRulesChanging = false;
                        }
                        
                        // 通知Duration显示更新总时长
                        PlayListModel?.NotifyTotalDurationChanged();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.PlayList, "SelectedSceneListItemPropertyChanged", ex, "SelectedSceneListItemPropertyChanged");
            }
        }
        /// <summary>
        /// Applies only to Jt programs with a selected scene. Every widget in every container gets
        /// the scene Duration, or 10000 when Duration is null, and each widget whose preview
        /// PreviewManager finds by Uuid string gets the same value through SetJtTextDuration.
        /// </summary>
        private void SetJtProgramWidgetDuration()
        {
            if (playListModel != null && playListModel.ProgramType.IsJtProgram()&&SelectedSceneListItem!=null)
            {
                for (int j = 0; j < SelectedSceneListItem.Page.WidgetContainers.Count; j++)
                {
                    var con = SelectedSceneListItem.Page.WidgetContainers[j];
                    foreach (var widget in con.Contents.Widgets)
                    {
                        widget.Duration = SelectedSceneListItem.Duration ?? 10000;
                        var wp = PreviewManager.Instance.GetWidgetPreview(widget.Uuid.ToString());
                        if (wp != null)
                        {
                            SetJtTextDuration(widget, wp, SelectedSceneListItem.Duration ?? 10000);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets only the preview's duration. An ARCH_TEXT widget whose RichTextInfo has an enabled
        /// AudioAttribute gets a fixed 600 * 1000 = 600000 whatever the page duration is; every
        /// other widget gets the duration passed in.
        /// </summary>
        private void SetJtTextDuration(WidgetData widget, WidgetPreviewBase widgetPreviewBase, long duration)
        {
            long widgetDuration = duration;
            if (widget.Type == MediaTypeEnum.ARCH_TEXT.ToString())
            {
                var richTextInfo = widget.GetMetadata<RichTextInfo>();
                if (richTextInfo != null &&
                    richTextInfo.Content.AudioAttribute != null &&
                    richTextInfo.Content.AudioAttribute.Enable)
                {
                    widgetPreviewBase.SetWidgetDuration(600 * 1000);
                    return;
                }
            }
            widgetPreviewBase.SetWidgetDuration(widgetDuration);
        }

        /// <summary>
        /// addPreview=false keeps the selection, handlers and rule normalization but still disposes
        /// all previews, so nothing is rebuilt on the canvas.
        /// </summary>
        private void InitSceneDataImpl(SceneData scData,bool addPreview = true)
        {
            string pretreatBranch = "normal";
            int widgetCt = scData?.Page?.WidgetContainers?.Count ?? 0;
            string uuid = scData?.Uuid.ToString() ?? "-";
            NLogHelper.LogInfo(LogModuleType.AppStartup,
            $"[PerfTiming] PlayListEditVM InitSceneDataImpl begin uuid={uuid} addPreview={addPreview} widgetCount={widgetCt}");
           NLogHelper.LogInfo(LogModuleType.PlayList, $"切换场景InitSceneDataImpl {scData?.Uuid} - {scData?.Page?.Name}", "InitSceneDataImpl");

            // Assigned before the null check, so passing null clears the selection.
            SelectedSceneListItem = scData;
            if (SelectedSceneListItem != null)
            {
                // Removing before adding leaves exactly one subscription when the same item is
                // initialised again; otherwise each change would save once per subscription.
                SelectedSceneListItem.PropertyChanged -= SelectedSceneListItemPropertyChanged;
                SelectedSceneListItem.PropertyChanged += SelectedSceneListItemPropertyChanged;
                // 【AiBeautify-import】Ready 页 InitSceneData 永远不应重建 widget 预览(画面/音频)。
                // SceneData.PropertyChanged(ReRenderCurrentPageScene)、Container_PropertyChanged、
                // PageData.PropertyChanged 三处会在『当前切换目标=Ready 页且非恢复原生画布』时
                // 经此方法用 addPreview=true 重建 widget, 把刚起的 recreated 遮罩盖成黑屏,
                // 并重放背景音乐③。
                // 修复: Ready 页直接强制 addPreview=false, 仅选中+保护遮罩。
                // _restoreNativeCanvasPending==true 表达式为 false, addPreview 保持原值(拖回原始 XML)。
                if (addPreview && !_restoreNativeCanvasPending &&
                    IsCurrentPageAiBeautifyReady())
                {
                    addPreview = false;
                    pretreatBranch = "aiReadySkipWidgetPreview";
                    NLogHelper.LogInfo(LogModuleType.AppStartup, $"【AiBeautify】InitSceneData skip widget preview (Ready page) uuid={uuid}");
                }
                if (SelectedSceneListItem.Page != null)
                {
                    SelectedSceneListItem.Page.PropertyChanged -= CurrentPagePropertyChanged;
                    SelectedSceneListItem.Page.PropertyChanged += CurrentPagePropertyChanged;                    
                }                    
            }
                                // Rules that are empty, or neither a times rule nor a duration
                                // rule, become TIMES; for example an unrecognised value is
                                // replaced while a valid DURATION is kept. CalculatedDuration is
                                // left as loaded.
                                if (SelectedSceneListItem != null)
                {
                    if (string.IsNullOrWhiteSpace(SelectedSceneListItem.Rules) || 
                        (!SelectedSceneListItem.Rules.IsTimesRule() && !SelectedSceneListItem.Rules.IsDurationRule()))
                    {
                        var defaultRule = "TIMES";
                        NLogHelper.LogInfo(LogModuleType.PlayList, $"播放规则：页面 {SelectedSceneListItem.Page?.Name} (UUID: {SelectedSceneListItem.Uuid}) Rules 为空或无效，设置默认值: {defaultRule}", "InitSceneDataImpl");
                        SelectedSceneListItem.Rules = defaultRule;
                    }

                    // 不在初始化时立即计算CalculatedDuration
                    // 让数据库加载的值保持不变（如果是第一次创建，会在用户切换或保存时计算）
                }
            NLogHelper.LogInfo($"InitSceneDataImpl InitQtAction {InitQtAction}", "InitSceneDataImpl");
            // InitQtAction runs first, then the per-container widget limit is set to 1 for Jt
            // programs or 999 otherwise, and then all existing previews are disposed before any
            // rebuild.
            InitQtAction?.Invoke();
            RtPreviewDll.SetContainerMaxWidget(ProgramType.IsJtProgram() ? 1 : 999);
            PreviewManager.Instance.DisposeAll();
            // A null scene ends here after the previews are disposed, with only the real-time
            // check run.
            if (scData == null)
            {
                ProgramRealTimeCheck();
                pretreatBranch = "scDataNull";
                NLogHelper.LogInfo(LogModuleType.AppStartup,
                $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={pretreatBranch} uuid={uuid} addPreview={addPreview} widgetCount={widgetCt}");
                return;
            }
            // The loop covers every container, but it builds nothing when addPreview is false. An
            // IOException from one container is logged and that container skipped so the rest
            // still load; other exceptions propagate.
            foreach (var con in scData.Page.WidgetContainers)
            {
                try
                {
                    if (addPreview)
                    {
                        AddWidgetContainerPreview(con, false, true);
                    }

                }
                catch (System.IO.IOException ioEx)
                {
                    NLogHelper.LogError(LogModuleType.Error, "初始化节目失败!", ioEx, "InitSceneDataImpl");
                    continue;
                }
            }

            // 为所有容器注册布局拖拽完成回调（处理历史播放条保存的数据没有Layout的情况）
            // 【AiBeautify-media】保护遮罩组件(LayoutTools)不注入拖拽回调, 否则拖动遮罩会触发媒体替换
            if (addPreview)
            {
                // Callbacks are attached only when previews were rebuilt; containers without a
                // Layout and protected containers get none.
                if (scData.Page?.WidgetContainers != null)
                {
                    foreach (var con in scData.Page.WidgetContainers)
                    {
                        if (con.Layout != null && !con.IsProtected())
                        {
                            con.Layout.CallBack = RaiseDragHelperAndSelectImage;
                        }
                    }
                }
            }

            // Both endings select the first container and its first widget, then run the real-time
            // check; they differ only in the branch name written to the timing log.
            if (scData.Page.WidgetContainers.Count == 0 ||
                scData.Page?.WidgetContainers?[0]?.Uuid == null)
            {
                SetFirstConSelected();
                SelectedWidgetItem = ContainerSelected?.Contents.Widgets.FirstOrDefault();
                ProgramRealTimeCheck();
                pretreatBranch = "emptyOrDefaultFirstWidget";
                NLogHelper.LogInfo(LogModuleType.AppStartup,
                $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={pretreatBranch} uuid={uuid} addPreview={addPreview} widgetCount={widgetCt}");
                return;
            }

            SetFirstConSelected();
            SelectedWidgetItem = ContainerSelected?.Contents?.Widgets?.FirstOrDefault();
            ProgramRealTimeCheck();
            pretreatBranch = "normal";
            NLogHelper.LogInfo(LogModuleType.AppStartup,
            $"[PerfTiming] PlayListEditVM InitSceneDataImpl end branch={pretreatBranch} uuid={uuid} addPreview={addPreview} widgetCount={widgetCt}");
        }

        /// <summary>
        /// 添加媒体到编辑区域
        /// </summary>
        public ICommand AddMediaToEditArea
        {
            get;set;
        }
        /// <summary>
        /// The parameter is a comma-separated string: part 0 "true" means a built-in layout, part 1
        /// is an index, and part 2 is a custom layout name. For example "true,0" inserts a blank
        /// window, "true,2" takes DefautLayoutBorders[2], and "false,0,Name" picks the custom
        /// layout called Name. Input with no comma or a non-integer index returns with no change.
        /// </summary>
        private void OnAddMediaToEditArea(object obj)
        {
            if (SelectedSceneListItem == null || obj == null || obj.ToString() == null ||
                !obj.ToString().Contains(','))
            {
                return;
            }

            var arr = obj.ToString().Split(',');
            if (arr.Length < 2 || !int.TryParse(arr[1], out var index))
            {
                return;
            }

            // Resolved before the blank-window check, so for "true,0" DefautLayoutBorders[0] is
            // still read even though it is not used.
            var lb = GetSelectLayoutBorder(arr, index);
            if ("true".Equals(arr[0]) && index == 0)
            {
                //插入空白窗口
                AddBlankWindowToCanvas();
                return;
            }

            if (SelectedSceneListItem.Page.WidgetContainers != null &&
                SelectedSceneListItem.Page.WidgetContainers.Count > 0)
            {
                // Confirmation is asked only when at least one container holds a widget; pages
                // with only empty containers are replaced without asking.
                var exists = SelectedSceneListItem.Page.WidgetContainers.ToList()
                    .Exists(r => r.Contents.Widgets.Count > 0);
                if (exists)
                {
                    //不允许替换文件
                    if (!ShowReplaceLayoutDialog())
                    {
                        return;
                    }
                }
            }
            // Old previews and containers are removed before the new layout is added. If lb or its
            // LayoutBorders is null (for example a custom name that matched nothing), the page is
            // left with no containers.
            PreviewManager.Instance.DisposeAll();
            SelectedSceneListItem.Page.WidgetContainers.Clear();
            if (lb?.LayoutBorders != null)
            {
                foreach (var layoutBorder in lb.LayoutBorders)
                {
                    AddWidgetConToEditArea(SelectedSceneListItem, MediaTypeEnum.Remote, border: layoutBorder);
                }
            }
            SetFirstConSelected();
            // Reads the field after SetFirstConSelected, so the flag is true only when no
            // container ended up selected.
            IsUserCustomerLayout = containerSelected == null;
            SaveData(true);
            AiResize.OnCanvasEdited(true);
            //tab标签跳转
            SelectedTabIndex = 1;
            ProgramRealTimeCheck();

        }
        /// <summary>
        /// 插入空白窗口
        /// </summary>
        private void AddBlankWindowToCanvas()
        {
            // Needs both a selected scene and a playlist model, because the new window's size and
            // position come from the playlist's Width and Height.
            if (SelectedSceneListItem == null || playListModel == null)
            {
                return;
            }

            // Capped at 20 containers per page; the message takes the same count.
            if (SelectedSceneListItem.Page.WidgetContainers.Count >= 20)
            {
                // 显示提示信息，已达到最大数量
                ResultBox.Instance.ShowResult(string.Format(ResourceDictionaryManager.GetResource("Program_MaxWindowCount"), 20), ResultType.Error, 3);
                return;
            }

            // The new window gets a ZOrder one above the current maximum so it sits on top; on an
            // empty page it gets 0.
            var maxZOrder = 0;
            if (SelectedSceneListItem.Page.WidgetContainers.Count != 0)
            {
                maxZOrder = SelectedSceneListItem.Page.WidgetContainers.Max(x => x.ZOrder) + 1;
            }
            // The window is half the canvas, rounded with Math.Round's default to-even rule:
            // 1920x1080 gives 960x540, and a height of 1081 gives 540.5, which rounds to 540. The
            // position is stored in _lastPosition so the next blank window is placed relative to
            // this one.
            var newPoint = CalculateNewPosition(playListModel.Width, playListModel.Height, _lastPosition, _offset, MaxRetry);
            ContainerSelected = new WidgetContainerData()
            {
                Layout = new Layout()
                {
                    width = $"{Math.Round(playListModel.Width / 2d)}",
                    height = $"{Math.Round(playListModel.Height / 2d)}",
                    x = $"{newPoint.X}",
                    y = $"{newPoint.Y}"
                },
                ZOrder = maxZOrder
            };

            _lastPosition = newPoint;
            SelectedSceneListItem.Page.WidgetContainers.Add(ContainerSelected);
            // The preview is built after the container is added to the page and is then looked up
            // again by Uuid to apply the ZOrder.
            AddWidgetContainerPreview(ContainerSelected, true, true, true);
            IsUserCustomerLayout = true;
            SaveData(true);
            AiResize.OnCanvasEdited(true);
            var widgetContainerQt = PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString());
            widgetContainerQt?.SetWidgetZ(ContainerSelected.ZOrder);
            RaisePropertyChanged(nameof(ClearIsEnabled));
        }

        /// <summary>
        /// 展示替换确认框
        /// </summary>
        /// <returns></returns>
        private static bool ShowReplaceLayoutDialog()
        {
            // isReplace starts as true and is changed only by the callbacks while ShowDialog
            // blocks. If the DataContext is not a DialogBoxViewModel, no dialog is shown and true
            // is returned.
            var window = new DialogWindow(true);
            var isReplace = true;
            if (window.DataContext is DialogBoxViewModel vm)
            {
                vm.SetDialogType(DialogType.Ok, ResourceDictionaryManager.GetResource("PlayList_ChangeLayoutTips"));
                vm.ContentTip = "";
                vm.TipsVisibility = Visibility.Visible;

                //设置确认操作
                vm.ConfirmCallback = () =>
                {
                    isReplace = true;
                };
                vm.CancelCallback = () =>
                {
                    isReplace = false;
                };
                window.ShowDialog();
            }

            return isReplace;
        }

        /// <summary>
        /// 获取当前选择的布局
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private LayoutBorderModel GetSelectLayoutBorder(string[] arr, int index)
        {
            // A built-in choice indexes DefautLayoutBorders directly. A custom choice with fewer
            // than three parts switches to tab 1 and returns null; otherwise it returns the first
            // layout whose Name exactly equals part 2, or null if none matches.
            LayoutBorderModel lb = null;
            if ("true".Equals(arr[0]))
            {
                //内置布局
                lb = DefautLayoutBorders[index];
            }
            else
            {
                //自定义布局
                if (arr.Count() < 3)
                {
                    SelectedTabIndex = 1;
                    return lb;
                }
                lb = CustomLayoutBorders.FirstOrDefault(r => r.Name.Equals(arr[2]));
            }

            return lb;
        }
    }
}
