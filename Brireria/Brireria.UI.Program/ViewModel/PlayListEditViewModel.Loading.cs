/*
 * Loads a program's page into the edit view model, and can first capture a thumbnail of the page
 * being left. LoadParamsAsync runs its thumbnail logic one request at a time under
 * _loadParamsLock. It then takes one of three paths: a quick path, a screenshot path with a 500 ms
 * wait, or a direct load. Each path drops a request whose load sequence is reported stale against
 * _programLoadSequence. Every path that continues ends in LoadParamsImpl, which prefers the stored
 * copy of the program from PlayListService, initializes the chosen scene, and refreshes page tabs,
 * durations, thumbnails and AI panels, while OnInitPreviewAction brackets the work with true and
 * false.
 */
using BLL.Program;
using Config;
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Network;
using Brireria.Base.Network.Http;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.AiCommon;
using Brireria.Core.Program;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.TaskCenter;
using Brireria.UI.Common.ViewModel;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WPF.UI.Toolkit;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using qtimpl = Brireria.UI.Program.qt;
using DragEventArgs = System.Windows.DragEventArgs;
using DragDropEffects = System.Windows.DragDropEffects;
using DataFormats = System.Windows.DataFormats;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Entry point for switching the edited program or page. loadSequence identifies this
        /// request and is checked against _programLoadSequence before each call to LoadParamsImpl,
        /// so a request that a newer one has overtaken does not load. The optional callbacks are
        /// passed through and only stored when non-null.
        /// </summary>
        public async Task LoadParamsAsync(PlayListData data, int index, int loadSequence, Action sceneDataChanged = null, Action sceneDataQtChanged = null)
        {
            NLogHelper.LogInfo(LogModuleType.Perf, $"[PerfTiming] PlayListEditVM LoadParamsAsync begin loadSeq={loadSequence} uuid={data?.Uuid ?? "-"} index={index}");
            try
            {
                // Acquired inside the try so the finally releases it on every return from the
                // thumbnail branch. Concurrent calls wait here and run the thumbnail logic in
                // turn.
                await _loadParamsLock.WaitAsync();
                var now = DateTime.UtcNow;
                // The thumbnail branch needs a selected page, a screenshot callback and a loaded
                // program. If any is missing, control passes the finally and reaches the direct
                // load below.
                if (SelectedSceneListItem != null && ScenePageScreenShotAction != null && this.PlayListModel != null)
                {
                    // Without a capture target nothing is captured, and control still falls
                    // through to the direct load after the finally.
                    if (ResolveThumbnailCaptureScene(index, out _) == null)
                    {
                        NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsAsync 缩略图跳过：无截图目标 targetIndex={index} _selectSceneIndex={_selectSceneIndex} loadSeq={loadSequence}");
                    }
                    else
                    {
                        // The path comes from the page and program still shown, so any capture is
                        // of the page being left, before LoadParamsImpl replaces PlayListModel.
                        // LoadParamsImpl later gives the selected page the same "{Uuid}.jpg" name.
                        string thumbnailPath = CommonFolderHelper.GetThumbnailPath($"{SelectedSceneListItem.Uuid}.jpg", this.PlayListModel.Uuid);

                        // The quick path skips capturing when a capture was started under five
                        // seconds ago and the file exists. For example, with _lastInvokeTime 3 s
                        // ago and the file present, the load goes straight to LoadParamsImpl. At 6
                        // s ago, or with no file, the slow path below runs.
                        if ((now - _lastInvokeTime).TotalSeconds < 5 && FileHelper.IsExistFile(thumbnailPath))
                        {
                            // Volatile.Read gets the latest sequence another thread may have
                            // written. A request reported stale returns without loading.
                            if (!IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
                            {
                                NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsAsync 分支=缩略图快路径(≤5s且缩略图已存在) Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height}");
                                CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                                    $"LoadParamsAsync.impl fastPath stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} thumbDirUuid={this.PlayListModel.Uuid} path={thumbnailPath}");
                                this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
                                return;
                            }
                            NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（快路径），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                            CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                                $"LoadParamsAsync.skip fastPath stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                            return;
                        }
                        // Only the slow path moves the timestamp, so the five-second window counts
                        // from the last capture actually started.
                        _lastInvokeTime = now;

                        NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsAsync 分支=缩略图慢路径(截图+Delay500ms) Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height} path={thumbnailPath}");
                        CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                            $"LoadParamsAsync.slowPath begin loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} currentPlayListUuid={this.PlayListModel.Uuid} thumbDirUuid={this.PlayListModel.Uuid} path={thumbnailPath}");
                        NLogHelper.LogInfo(LogModuleType.Canvas, "ScenePageScreenShotAction start:" + thumbnailPath);
                        // The action is invoked synchronously with the thumbnail path. The
                        // following 500 ms delay runs while the lock is still held, so later
                        // requests wait behind it.
                        ScenePageScreenShotAction.Invoke(thumbnailPath);
                        await System.Threading.Tasks.Task.Delay(500);
                        // A newer request may have advanced _programLoadSequence during the delay,
                        // and this one then stops without loading.
                        if (IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
                        {
                            NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（缩略图延迟后），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                            CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                                $"LoadParamsAsync.skip slowPath stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                            return;
                        }

                        // If the program's Uuid no longer resolves in the service after the delay,
                        // the load is abandoned. When data is null this check is skipped and
                        // LoadParamsImpl clears the view.
                        if (data != null)
                        {
                            var latestAfterDelay = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(data.Uuid);
                            if (latestAfterDelay == null)
                            {
                                string msg = $"LoadParamsAsync 缩略图慢路径中止：Delay 后 GetPlayListDataByUuid 为 null Uuid={data.Uuid} loadSeq={loadSequence}";
                                NLogHelper.LogWarn(LogModuleType.Canvas, msg);
                                return;
                            }
                        }

                        NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsAsync 分支=缩略图慢路径 Delay 后进入 Impl Uuid={data?.Uuid} loadSeq={loadSequence}");
                        CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                            $"LoadParamsAsync.impl slowPath stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"} currentPlayListUuid={this.PlayListModel?.Uuid ?? "-"}");
                        // Runs with the lock still held. The return inside the try triggers the
                        // finally, which releases it.
                        this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
                        NLogHelper.LogInfo(LogModuleType.Canvas, "ScenePageScreenShotAction task await:" + thumbnailPath);
                        return;
                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown, so control continues after the finally
                // into the direct-load path below.
                NLogHelper.LogError(LogModuleType.Canvas, "LoadParamsAsync Exception ", ex);
            }
            finally
            {
                _loadParamsLock.Release();
            }

            // Reached when the thumbnail conditions failed, no capture target existed, or an
            // exception was caught. The load here runs after the lock is released, once the
            // sequence check passes.
            if (IsStaleProgramLoad(loadSequence, Volatile.Read(ref _programLoadSequence)))
            {
                NLogHelper.LogDebug($"节目测试：LoadParamsImpl 已过期（无缩略图路径），跳过 request={loadSequence} current={Volatile.Read(ref _programLoadSequence)}");
                CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                    $"LoadParamsAsync.skip noThumb stale=true loadSeq={loadSequence} currentSeq={Volatile.Read(ref _programLoadSequence)} requestUuid={data?.Uuid ?? "-"}");
                return;
            }

            NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsAsync 分支=无缩略图条件直调Impl Uuid={data?.Uuid} index={index} loadSeq={loadSequence} 传入data分辨率={data?.Width}x{data?.Height}");
            CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                $"LoadParamsAsync.impl noThumb stale=false loadSeq={loadSequence} requestUuid={data?.Uuid ?? "-"}");
            this.LoadParamsImpl(data, index, sceneDataChanged, sceneDataQtChanged);
        }

        /// <summary>
        /// 更新页面属性选项卡的页面名称（重命名后调用）
        /// 由外部在重命名后直接传入新名称来更新，避免读取旧数据。
        /// </summary>
        public void LoadPlayListName(string uuid, string name)
        {
            // A rename applies only when the given Uuid is the program currently loaded. Names for
            // any other program are ignored.
            if (PlayListModel != null && PlayListModel.Uuid == uuid)
            {
                PlayListModel.Name = name;
            }
        }

        /// <summary>
        /// Replaces the loaded program and page. Null data clears selection and previews. Otherwise
        /// the stored copy of the program replaces the passed one, the page at index is
        /// initialized, and dependent panels are refreshed.
        /// </summary>
        public void LoadParamsImpl(PlayListData data, int index, Action sceneDataChanged = null, Action sceneDataQtChanged = null)
        {
            // Stays "ok" unless the null-data branch runs. The finally logs it on every exit.
            string outcome = "ok";
            string reqUuidForLog = data?.Uuid ?? "-";
            CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                $"LoadParamsImpl.begin uuid={reqUuidForLog} {(data != null ? $"{data.Width}x{data.Height}" : "-")} index={index} " +
                $"currentBefore={this.PlayListModel?.Uuid ?? "-"} {(this.PlayListModel != null ? $"{this.PlayListModel.Width}x{this.PlayListModel.Height}" : "-")}");
            NLogHelper.LogInfo(LogModuleType.Perf, $"[PerfTiming] PlayListEditVM LoadParamsImpl begin uuid={reqUuidForLog} index={index}");
            try
            {
                // Null data is the empty state: selection, container and tabs are reset, every
                // preview page is disposed, and the page tabs receive null.
                if (data == null)
                {
                    outcome = "dataNull";
                    this.PlayListModel = null;
                    this.SelectedSceneListItem = null;
                    this.ContainerSelected = null;
                    this.SelectedTabIndex = DefaultBottomTabIndex; // 节目属性(0) : 准备(1)
                    this.SelectedPropertySettingIndex= 0; // 节目属性
                    // 清除所有预览页面
                    qtimpl.PreviewManager.Instance.DisposeAll();
                    IsUserCustomerLayout = false;
                    
                    // 更新页面属性选项卡
                    WidContainerSettingControlViewModel?.UpdatePages(null);
                    RefreshAiCapsuleMode();
                    return;
                }

                // Tab 0 shows the layout header, tab 1 the medium header, and any other tab
                // neither.
                if (this.SelectedTabIndex ==0)
                {
                    this.MediumHeaderVisibility = false;
                    this.LayoutHeaderVisibility = true;
                }
                else if(this.SelectedTabIndex == 1)
                {
                    this.MediumHeaderVisibility = true;
                    this.LayoutHeaderVisibility = false;
                }
                else
                {
                    this.MediumHeaderVisibility = false;
                    this.LayoutHeaderVisibility = false;
                }
                this._selectSceneIndex = index;
                NLogHelper.LogDebug(LogModuleType.Canvas, 
                    "分辨率闪烁: LoadParamsImpl 加载节目，playListData=" + 
                    (data != null ? $"{data.Uuid}({data.Width}x{data.Height})" : "null") + 
                    "，DeviceModel=" + 
                    (DeviceModel != null ? $"{DeviceModel.Sn}({DeviceModel.Width}x{DeviceModel.Height})" : "null")
                );

                this.PlayListModel = data;

                // *** 关键接入点: 合并数据库中最新的分辨率数据 ***
                // 避免 playListModel 中的过窄分辨率数据覆盖 DB 中存储的正确值
                this.ProgramType = this.PlayListModel.ProgramType;
                // The service copy replaces data whenever one is found. For example, data at
                // 1920x1080 and a stored copy at 1920x540 log a warning, and the model continues
                // at 1920x540. Width or height differences up to 0.01 count as equal.
                var latestPlayList = NormalSingleton<PlayListService>.Instance.GetPlayListDataByUuid(this.PlayListModel.Uuid);
                if (latestPlayList != null)
                {
                    if (Math.Abs(latestPlayList.Width - data.Width) > 0.01 || Math.Abs(latestPlayList.Height - data.Height) > 0.01)
                    {
                        NLogHelper.LogWarn(LogModuleType.Canvas,
                            $"LoadParamsImpl 合并库数据后分辨率与传入 data 不一致 Uuid={data.Uuid} " +
                            $"传入data={data.Width}x{data.Height} 库latest={latestPlayList.Width}x{latestPlayList.Height}" +
                            $"（若先合并后保存，可能为旧库覆盖新分辨率）");
                    }
                    else
                    {
                        NLogHelper.LogDebug(LogModuleType.Canvas,
                            $"LoadParamsImpl 合并库数据分辨率与传入 data 一致 Uuid={data.Uuid} {data.Width}x{data.Height}");
                    }
                    this.PlayListModel = latestPlayList;
                    this.ProgramType = PlayListModel.ProgramType;
                }
                else
                {
                    NLogHelper.LogInfo(LogModuleType.Canvas, $"LoadParamsImpl GetPlayListDataByUuid 返回 null，不合并库数据 Uuid={data?.Uuid}");
                }

                this.AiResize.OnPageChanged(index);

                NLogHelper.LogInfo(LogModuleType.Canvas,
                    $"LoadParamsImpl 合并后 PlayListModel 分辨率={PlayListModel.Width}x{PlayListModel.Height} 设备={(DeviceModel != null ? $"{DeviceModel.Width}x{DeviceModel.Height}" : "null")}");

                // Callbacks are replaced only when given, so a call without them keeps those from
                // an earlier load.
                if (sceneDataChanged != null)
                {
                    _sceneDataChanged = sceneDataChanged;
                }
                if (sceneDataQtChanged!=null)
                {
                    _sceneDataQtChanged = sceneDataQtChanged;
                }
                SceneData singleScData = null;
                // The scene is taken from the merged model. An index at or past the page count
                // leaves singleScData null, and InitSceneData receives null.
                if (this.playListModel != null && index < playListModel.SceneItems.Count)
                {
                    singleScData = this.playListModel.SceneItems[index];
                }
                OnInitPreviewAction?.Invoke(true);
                // The flag is true only while InitSceneData runs. The finally clears it and
                // schedules the end of hide suppression even if initialization throws, so the
                // suppression started below is not left active.
                _isSceneInitializing = true;
                // 场景初始化期间防误关：CanvasEdit.IsVisible 可能短暂变 false，
                // 触发 TickPreviewHide 误隐藏预览；抑制至初始化完成后延迟恢复。
                this.AiResize.BeginSuppressCanvasEditHide();
                try
                {
                    this.InitSceneData(singleScData, true);
                }
                finally
                {
                    _isSceneInitializing = false;
                    this.AiResize.ScheduleEndSuppressCanvasEditHide();
                }

                // 更新页面属性选项卡（传入完整的 PlayListModel 对象，确保数据一致性）
                WidContainerSettingControlViewModel?.UpdatePages(PlayListModel);
                
                // 设置当前选中页面
                if (singleScData != null && WidContainerSettingControlViewModel != null)
                {
                    // After selecting the page, the activated page is read back and activated
                    // explicitly, unless a native-canvas restore is pending.
                    WidContainerSettingControlViewModel.SetSelectedPage(singleScData.Uuid);

                    // LoadParams 路径可能不触发页面卡片点击（SelectedPage 未自动联动），
                    // 因此这里补一次页面激活，确保预览与编辑 deck 的画布切换一致。
                    var activatedPage = WidContainerSettingControlViewModel.SelectedPage;
                    if (activatedPage != null)
                    {
                        // A pending restore consumes exactly one activation: the flag is cleared
                        // and activation is skipped this time, and the next load activates
                        // normally.
                        if (_restoreNativeCanvasPending)
                        {
                            _restoreNativeCanvasPending = false;
                            NLogHelper.LogInfo(LogModuleType.Perf, "【AiBeautify】LoadParams skip activation (restore native pending)");
                        }
                        else
                        {
                            // The activation task is started but not awaited, so LoadParamsImpl
                            // continues while it runs.
                            _ = ObserveAiBeautifyPageActivatedAsync(activatedPage);
                        }
                    }
                }
                //节目总时长计算
                if (SelectedSceneListItem != null)
                {
                    string pageName = SelectedSceneListItem?.Page?.Name ?? "未知页面";
                    Guid pageUuid = SelectedSceneListItem?.Uuid ?? Guid.Empty;
                    long? previousDuration = SelectedSceneListItem?.Duration;
                    long? previousCalcDuration = SelectedSceneListItem?.CalculatedDuration;
                    
                    NLogHelper.LogInfo(LogModuleType.Program,
                        $"播放时长：初始化场景 - 页面: {pageName} (UUID: {pageUuid}), " +
                        $"当前Duration: {previousDuration}ms, 当前CalculatedDuration: {previousCalcDuration}ms");

                    // 只重算计算时长（Duration 只在用户明确修改时才更新，不因打开节目而覆盖）
                    Brireria.Core.Program.Utils.RecalculatePageDurationCalcOnly(SelectedSceneListItem, ProgramType.IsJtProgram());
                    // Normalizes the page's thumbnail name to its Uuid plus ".jpg", the name
                    // LoadParamsAsync captures to. The path is rebuilt under the current program's
                    // folder only when the name differed.
                    if (SelectedSceneListItem.Thumbnail != $"{SelectedSceneListItem.Uuid}.jpg")
                    {
                        SelectedSceneListItem.Thumbnail = $"{SelectedSceneListItem.Uuid}.jpg";
                        SelectedSceneListItem.Thumbpath = CommonFolderHelper.GetThumbnailPath(SelectedSceneListItem.Thumbnail, this.PlayListModel.Uuid);
                    }
                }

                // DT-8CT：同步HDMI/卡转卡切换状态
                UpdateJtProgramProtocol();

                // 开关节目任务时，强制刷新任务执行状位（节目切换的刷新已经在InitSceneData里）
                UpdateTaskRunningVisibility();

                // Every program load starts without a user custom layout. The ClearIsEnabled
                // notification makes bindings re-read that state.
                IsUserCustomerLayout = false;
                this.RaisePropertyChanged("ClearIsEnabled");

                // 加载 ⑪ / ⑫ AI 工具面板的持久化数据（每节目独立副本）
                SyncAiBeautifyOverlayToCurrentPage();

                // 切换节目时刷新 AI 面板长度规格（装调板/直连板分辨率驱动）
                RefreshAiCapsuleMode();
                // Runs last, after the overlay and capsule mode for the new page are set.
                RefreshAiBeautifiedCanvas();
            }
            finally
            {
                // Reset on every exit, including the null-data branch and exceptions, so a
                // requested skip of the bottom-tab reset lasts for one load only.
                _skipBottomTabReset = false;
                // Sent on every exit, so listeners that received true are always followed by
                // false.
                OnInitPreviewAction?.Invoke(false);
                // Prefers the model actually loaded, then the requested Uuid, then "-" when both
                // are null.
                string resultUuid = this.PlayListModel?.Uuid ?? data?.Uuid ?? "-";
                NLogHelper.LogInfo(LogModuleType.Perf, $"[PerfTiming] PlayListEditVM LoadParamsImpl end outcome={outcome} uuid={resultUuid} index={index}");
                CanvasBlankDiagLog.Info(LogModuleType.Canvas,
                    $"LoadParamsImpl.end outcome={outcome} uuid={resultUuid} {(this.PlayListModel != null ? $"{this.PlayListModel.Width}x{this.PlayListModel.Height}" : "-")} index={index}");
            }
        }
        /// <summary>
        /// Receives true before the scene is initialized and false at the end of every
        /// LoadParamsImpl call, including the null-data one.
        /// </summary>
        public Action<bool> OnInitPreviewAction { get; set; } = null;

        /// <summary>
        /// Forwards to InitSceneDataImpl with the same arguments. LoadParamsImpl always passes
        /// addPreview as true.
        /// </summary>
        private void InitSceneData(SceneData scData, bool addPreview = true)
        {
            InitSceneDataImpl(scData, addPreview);
        }

        /// <summary>
        /// Handler for a page's PropertyChanged event. Only a change of "Type" refreshes the
        /// fold-page properties, and every other property name is ignored.
        /// </summary>
        private void CurrentPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Type")
            {
                NotifyFoldPagePropertiesChanged();
            }
        }

    }



}
