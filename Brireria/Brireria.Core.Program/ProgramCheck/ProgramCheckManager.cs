/*
 * Detects publish problems in a playlist, or in every playlist referenced by a schedule, against a
 * target device, and keeps the latest results in two observable lists. A check entry records the
 * playlist or schedule and the device, clears the per-rule ignore flags when either changed, marks
 * a check as running and hands the work to TaskAsyncHelper.Run. The result delegate then replaces
 * the cached list, publishes it through MessageCenter and recomputes the publish-button states.
 * The work builds one PageErrorData per scene, lets each detector attach ErrorContent items to it
 * by scene UUID with items of the same error type grouped together, and then prunes pages that
 * received no errors. The delete and ignore actions stored by SetProgramCheckAction and
 * SetScheduleCheckAction are attached to errors while a check runs, so they must be set before a
 * check starts. Ignore handlers remove a single ErrorContent from the cached lists, may switch off
 * a whole rule, and republish the button states.
 */
using Base.MessageCenter;
using Config;
using Config.Models;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.RSS;
using Brireria.Core.Program.Overspec;
using Brireria.Core.Program.ProgramCheck.Models;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Schedule2PlaylistModel = Brireria.Core.Program.Model.Data.Schedule2Playlist;
using System.Text.Json;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.ProgramCheck
{
    /// <summary>
    /// 节目发布异常检测管理类
    /// </summary>
    public class ProgramCheckManager : Brireria.Base.Uitls.Models.ViewModelBase
    {
        /// <summary>
        /// Shared by ProgramCheckTask and ScheduleCheckTask so only one check at a time walks
        /// playlists and reads the ignore flags. ScheduleCheckTask calls ProgramCheckTask while it
        /// already holds this lock; that works because a C# lock can be re-entered by the thread
        /// that owns it.
        /// </summary>
        private readonly object lockObj = new object();

        /// <summary>
        /// Cached result of the latest playlist check. It is cleared and refilled in place rather
        /// than replaced, so whoever obtained it through GetProgramErrorData keeps seeing the
        /// current contents. The ignore handler edits it directly.
        /// </summary>
        private readonly ObservableCollection<PageErrorData> _pageErrorList = new ObservableCollection<PageErrorData>();
        /// <summary>
        /// Cached result of the latest schedule check, with one ScheduleErrorData for each playlist
        /// that has errors. It is refreshed in place for the same reason as the page list.
        /// </summary>
        private readonly ObservableCollection<ScheduleErrorData> _scheduleErrorList = new ObservableCollection<ScheduleErrorData>();
        private static ProgramCheckManager _instance;

        /// <summary>
        /// Anim 表格渲染组件单表格最大单元格数(行*列)。
        /// 所有阈值判断统一引用本常量。
        /// </summary>
        public const int MaxTableCells = 10000;
        private PlayListData _lastPlaylistData;

        private ScheduleData? _lastScheduleData;

        private DeviceModel _lastDeviceModel;

        /// <summary>
        /// The two ignore flags persist from one check to the next. Only a check entry that sees a
        /// different playlist, schedule or device serial clears them, and only the ignore handlers
        /// set them.
        /// </summary>
        private bool _isIgnoreHdmi;

        private bool _isIgnoreNoEnvironmentMedia;

        private bool _isCheckRunning;

        /// <summary>
        /// 地址长度上限 = 64 KB，超过视为地址异常。
        /// </summary>
        private const int MAX_ADDRESS_LENGTH = 65536;

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards, so
        /// every caller shares the cached lists, the ignore flags and the actions.
        /// </summary>
        public static ProgramCheckManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new ProgramCheckManager();
            }
            return _instance;
        }

        /// <summary>
        /// 计算表格组件 Rows × Columns 的总单元格数，并判定是否超出 Anim 渲染上限
        /// （上限见 <see cref="MaxTableCells"/>，即 Anim 单表格最大单元格数）。
        /// 元数据解析失败或缺失时安全降级为 (false, 0) —— 不拦截。
        /// </summary>
        public static (bool isOverSpec, long cellCount) CheckTableWidgetCells(WidgetData? widget)
        {
            // Null, or anything that is not a table widget, is reported as (false, 0) without
            // logging.
            if (widget == null || widget.Type != MediaTypeEnum.TABLE.ToString())
            {
                return (false, 0);
            }

            // Rows and columns come from the widget's metadata. Any missing level (metadata,
            // content, row list or column list) counts as zero, which makes the product zero.
            var tableInfo = widget.GetMetadata<Brireria.Core.Program.Models.JsonModel.Table.TableInfo>();
            int rows = tableInfo?.Content?.Rows?.Count ?? 0;
            int columns = tableInfo?.Content?.Columns?.Count ?? 0;
            // Multiplying as long keeps large tables from overflowing int: 100000 rows by 100000
            // columns is 10^10 cells, which is above int.MaxValue.
            long cellCount = (long)rows * columns;

            // A zero count also results from a table with no rows or no columns, not only from
            // unreadable metadata. In either case it is only logged and never blocks publishing.
            if (cellCount == 0)
            {
                NLogHelper.LogWarn(LogModuleType.ErrorCheck,
                    $"[TableOverLimit] 表格组件元数据缺失，放行不拦截 widget={widget.Uuid}");
            }

            // The limit is inclusive. 100 × 100 = 10000 cells passes, while 120 rows × 100 columns
            // = 12000 exceeds MaxTableCells and returns (true, 12000).
            return (cellCount > MaxTableCells, cellCount);
        }

        /// <summary>
        /// 节目整体是否存在超限表格组件。
        /// 复用 <see cref="CheckTableWidgetCells"/> 判定口径。元数据缺失为放行（(false, 0) 口径）。
        /// </summary>
        public static bool HasTableOverLimit(PlayListData playListModel)
        {
            // Walks scenes, containers and widgets, treating any null collection along the way as
            // empty. It stops at the first table that CheckTableWidgetCells rejects.
            if (playListModel?.SceneItems == null)
            {
                return false;
            }

            foreach (SceneData sceneData in playListModel.SceneItems)
            {
                foreach (WidgetContainerData widgetContainer in sceneData.Page?.WidgetContainers ?? new ObservableCollection<WidgetContainerData>())
                {
                    foreach (WidgetData widget in widgetContainer.Contents?.Widgets ?? new ObservableCollection<WidgetData>())
                    {
                        if (CheckTableWidgetCells(widget).isOverSpec)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The delete action comes from the caller, but the ignore action is always this manager's
        /// own OnProgramCheckIgnoreAction, so ignoring an error edits the cached program list and
        /// the flags here.
        /// </summary>
        public void SetProgramCheckAction(Action<ErrorContent> callback)
        {
            Program_DeleteAction = callback;
            Program_IngoreAction = OnProgramCheckIgnoreAction;
        }

        public Action<ErrorContent> Program_DeleteAction { get; set; }
        public Action<ErrorContent> Program_IngoreAction { get; set; }

        /// <summary>
        /// Same pairing for schedule checks. These actions go onto errors found in playlists under
        /// a schedule; missing-playlist errors receive only the delete action.
        /// </summary>
        public void SetScheduleCheckAction(Action<ErrorContent> callback)
        {
            Schedule_DeleteAction = callback;
            Schedule_IngoreAction = OnScheduleCheckIgnoreAction;
        }
        public Action<ErrorContent> Schedule_DeleteAction { get; set; }
        public Action<ErrorContent> Schedule_IngoreAction { get; set; }

        /// <summary>
        /// 记录最近一个被检测的播放列表信息
        /// </summary>
        public PlayListData LastPlaylistData
        {
            get => _lastPlaylistData;
            set => SetProperty(ref _lastPlaylistData, value);
        }

        /// <summary>
        /// 记录最近一个被检测的时间表信息
        /// </summary>
        public ScheduleData? LastScheduleData
        {
            get => _lastScheduleData;
            set => SetProperty(ref _lastScheduleData, value);
        }


        /// <summary>
        /// 记录最近一个被检测的设备信息
        /// </summary>
        public DeviceModel LastDeviceModel
        {
            get => _lastDeviceModel;
            set => SetProperty(ref _lastDeviceModel, value);
        }

        /// <summary>
        /// 是否忽略HDMI不适配异常
        /// true:当前节目和设备应用该规则判定
        /// false:当前节目和设备不应用该规则判定 | 当前节目或设备变化时始终初始为false
        /// </summary>
        public bool IsIgnoreHdmi
        {
            get => _isIgnoreHdmi;
            set => SetProperty(ref _isIgnoreHdmi, value);
        }

        /// <summary>
        /// 是否忽略不支持非环境信息发布异常
        /// true:当前节目和设备应用该规则判定
        /// false:当前节目和设备不应用该规则判定 | 当前节目或设备变化时始终初始为false
        /// </summary>
        public bool IsIgnoreNoEnvironmentMedia
        {
            get => _isIgnoreNoEnvironmentMedia;
            set => SetProperty(ref _isIgnoreNoEnvironmentMedia, value);
        }

        /// <summary>
        /// Set to true when a check starts and cleared in the result delegate when that result is
        /// applied. While it is true, both publish buttons are reported as enabled.
        /// </summary>
        public bool IsCheckRunning
        {
            get => _isCheckRunning;
            set => SetProperty(ref _isCheckRunning, value);
        }

        public ObservableCollection<PageErrorData> GetProgramErrorData()
        {
            return _pageErrorList;
        }

        public ObservableCollection<ScheduleErrorData> GetScheduleErrorData()
        {
            return _scheduleErrorList;
        }

        /// <summary>
        /// 设置程序发布按钮是否可用
        /// </summary>
        private void SetIsProgramPublishBtnEnable()
        {
            // Tracing the rules: while a check runs, both buttons are enabled, and with no errors
            // both are enabled. Otherwise single publish is disabled and batch publish stays
            // enabled only when every error is OverSpec. Example: one page holding only an
            // OverSpec error gives publish=false and batch=true; adding a MediaNotExist error
            // makes batch false too.
            bool publishBtnIsEnable = false;
            bool batchPublishBtnIsEnable = false;
            if (IsCheckRunning)
            {
                publishBtnIsEnable = true;
                batchPublishBtnIsEnable = true;
            }
            else if (GetProgramErrorData().Count == 0)
            {
                publishBtnIsEnable = true;
                batchPublishBtnIsEnable = true;
            }
            else
            {
                publishBtnIsEnable = false;
                batchPublishBtnIsEnable = IsProgramErrorDataAllOverSpec();
            }
            // The two flags are sent as messages under these names rather than set on a view, so
            // any subscriber to the names receives them.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_PublishBtnIsEnableMessage", publishBtnIsEnable));
            MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_BatchPublishBtnIsEnableMessage", batchPublishBtnIsEnable));
        }

        /// <summary>
        /// 设置计划表发布按钮是否可用
        /// </summary>
        private void SetIsSchedulePublishBtnEnable()
        {
            // Same decision table as the program version, applied to the schedule error list.
            bool publishBtnIsEnable = false;
            bool batchPublishBtnIsEnable = false;
            if (IsCheckRunning)
            {
                publishBtnIsEnable = true;
                batchPublishBtnIsEnable = true;
            }
            else if (GetScheduleErrorData().Count == 0)
            {
                publishBtnIsEnable = true;
                batchPublishBtnIsEnable = true;
            }
            else
            {
                publishBtnIsEnable = false;
                batchPublishBtnIsEnable = IsScheduleErrorDataAllOverSpec();
            }
            MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_PublishBtnIsEnableMessage", publishBtnIsEnable));
            MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_BatchPublishBtnIsEnableMessage", batchPublishBtnIsEnable));
        }

        /// <summary>
        /// 节目异常中是否全部是超规格异常
        /// true:表示节目异常中都是超规格异常
        /// false:表示节目出现一般异常
        /// </summary>
        private bool IsProgramErrorDataAllOverSpec()
        {
            // All() on an empty sequence is true, so a page whose Errors list is empty does not
            // stop the result from being true.
            return GetProgramErrorData().All(pageErrorData =>
                pageErrorData.Errors.All(x => x.PublishErrorType == PublishErrorType.OverSpec));
        }

        /// <summary>
        /// 时间表异常中是否全部是超规格异常
        /// true:表示节目异常中都是超规格异常
        /// false:表示节目出现一般异常
        /// </summary>
        private bool IsScheduleErrorDataAllOverSpec()
        {
            // Checks every error of every page of every playlist entry. A ScheduleProgramNotExist
            // error is not OverSpec, so that error alone makes the result false.
            return _scheduleErrorList.All(scheduleErrorData =>
                scheduleErrorData.PageErrors.All(pageErrorData =>
                    pageErrorData.Errors.All(x => x.PublishErrorType == PublishErrorType.OverSpec)))
;

        }

        #region 节目异常检测
        #region 任务类

        /// <summary>
        /// 节目校验入口 - 指定校验相关信息的数据类型为节目
        /// </summary>
        /// <param name="playListModel">节目数据</param>
        /// <param name="deviceModel">当前播放设备数据</param>
        public void ProgramCheck(PlayListData playListModel, DeviceModel deviceModel)
        {
            // A null playlist returns before any state changes, so the previous results and flags
            // stay as they were.
            if (playListModel == null)
            {
                return;
            }

            // The ignore flags apply to one playlist on one device. When the playlist UUID or the
            // device serial differs from the last check, both flags are cleared, so an HDMI or
            // environment-media issue ignored earlier is reported again. LastDeviceModel is shared
            // with the schedule entry, so switching between the two paths with different devices
            // also clears them.
            if (LastPlaylistData?.Uuid != playListModel.Uuid || LastDeviceModel?.Sn != deviceModel.Sn)
            {
                IsIgnoreHdmi = false;
                IsIgnoreNoEnvironmentMedia = false;
            }

            // Recorded before the task runs, so a later call compares against this playlist and
            // device even if this check has not finished.
            LastPlaylistData = playListModel;
            LastDeviceModel = deviceModel;
            // Marking the check as running before refreshing the buttons publishes both buttons as
            // enabled for the duration of the check.
            IsCheckRunning = true;
            SetIsProgramPublishBtnEnable();
            // The first delegate computes the error list under the lock. The second receives that
            // list and is the only place the cached _pageErrorList is refilled; it then announces
            // the list as "PublishCheckMessage" and recomputes the buttons from the new errors.
            TaskAsyncHelper.Run(() => ProgramCheckTask(playListModel, deviceModel, Program_DeleteAction, Program_IngoreAction),
               result =>
               {
                   // 在成功回调中刷新缓存集合
                   _pageErrorList.Clear();
                   _pageErrorList.TryAddAll(result);
                   MessageCenter.Instance.Publish(this, new MessageEventArgs("PublishCheckMessage", _pageErrorList));
                   IsCheckRunning = false;
                   SetIsProgramPublishBtnEnable();
               });
        }

        // 检查所有可能的问题，并将它们添加到 pageErrorList
        private ObservableCollection<PageErrorData> ProgramCheckTask(PlayListData playListModel, DeviceModel deviceModel, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // Everything is built in a local collection and returned, so the cached list is
            // untouched until the caller's result delegate swaps the result in.
            lock (lockObj)
            {
                // The order of the detectors matters. GetPlayListEmpty runs first because it
                // creates the per-scene entries carrying playlist UUID, scene UUID and page name.
                // The detectors after it find those entries by SceneUuid and add their errors
                // there instead of creating separate "default" entries.
                var pageErrorList = new ObservableCollection<PageErrorData>();
                // A playlist with no scenes yields an empty list, which the result delegate treats
                // as error-free, so it enables publishing.
                if (playListModel.SceneItems.Count == 0)
                {
                    return pageErrorList;
                }
                // 检查播放列表是否为空
                GetPlayListEmpty(playListModel, pageErrorList, DeleteAction, IngoreAction);
                // 检查文件是否丢失
                GetMediaNotExsit(playListModel, pageErrorList, DeleteAction, IngoreAction);
                // 检查HDMI接口是否支持
                if (!IsIgnoreHdmi)
                {
                    // Skipped once an HDMI error has been ignored for this playlist and device.
                    // The flag is read here, inside the lock, at the time the task runs.
                    GetIsHDMIINSupport(playListModel, deviceModel, pageErrorList, DeleteAction, IngoreAction);
                }
                // 检查是否支持非环境信息发布
                if (!IsIgnoreNoEnvironmentMedia)
                {
                    // Same for the environment-media rule, which IsIgnoreNoEnvironmentMedia
                    // controls.
                    GetIsEnvironmentMediaSupport(playListModel, deviceModel, pageErrorList, DeleteAction, IngoreAction);
                }
                // 检查是否超规格
                GetOverSpec(playListModel, deviceModel, pageErrorList);
                // 检查表格组件是否超限（Anim 单表格最大单元格数 10000）
                GetTableOverLimit(playListModel, pageErrorList, DeleteAction);
                // 清理不含任何异常项的 PageErrorData（仅保留含异常项的 PageErrorData）
                CleanPageErrorList(pageErrorList);
                // Pages that received no errors were pruned just before this return. The pruning
                // is needed because GetPlayListEmpty adds one entry per scene whether or not that
                // scene has a problem.
                return pageErrorList;
            }
        }
        #endregion

        #region 计划表节目异常检测

        #region 任务类

        /// <summary>
        /// 时间表下节目校验入口 - 指定校验相关信息的数据类型为时间表
        /// </summary>
        /// <param name="scheduleModel">时间表数据</param>
        /// <param name="deviceModel">当前播放设备数据</param>
        public void ProgramCheck(ScheduleData? scheduleModel, DeviceModel deviceModel)
        {
            // A null schedule returns before any state changes.
            if (scheduleModel == null)
            {
                return;
            }

            // Same reset rule as the playlist entry, keyed on the schedule UUID and the device
            // serial.
            if (LastScheduleData?.Uuid != scheduleModel.Uuid || LastDeviceModel?.Sn != deviceModel.Sn)
            {
                IsIgnoreHdmi = false;
                IsIgnoreNoEnvironmentMedia = false;
            }
            // 捕获当前检查的 scheduleUuid 用于回调校验
            string checkScheduleUuid = scheduleModel.Uuid;
            // The schedule UUID captured just above lets the result delegate recognise a result
            // that belongs to a schedule that is no longer the last one checked.
            LastScheduleData = scheduleModel;
            LastDeviceModel = deviceModel;
            IsCheckRunning = true;
            SetIsSchedulePublishBtnEnable();
            // ScheduleCheckTask checks all playlists of the schedule. Its result is null when the
            // schedule has no playlist relations.
            TaskAsyncHelper.Run(() => ScheduleCheckTask(scheduleModel, deviceModel),
                result =>
                {
                    // 校验 scheduleUuid 防止切换计划表后旧检测结果写入新列表
                    if (!String.Equals(LastScheduleData?.Uuid, checkScheduleUuid, StringComparison.Ordinal))
                    {
                        // A stale result is dropped without touching the cached list, the running
                        // flag or the buttons.
                        return;
                    }
                    // A non-null list, even an empty one, replaces the cache, is announced as
                    // "ScheduleCheckMessage" and recomputes the buttons. An empty list enables
                    // both buttons.
                    if (result != null)
                    {
                        _scheduleErrorList.Clear();
                        _scheduleErrorList.TryAddAll(result);
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("ScheduleCheckMessage", _scheduleErrorList));
                        IsCheckRunning = false;
                        SetIsSchedulePublishBtnEnable();
                    }
                    else
                    {
                        // Null means the schedule references no playlists. The cache is emptied
                        // and both schedule buttons are disabled directly, bypassing
                        // SetIsSchedulePublishBtnEnable, which would enable them for an empty
                        // list.
                        _scheduleErrorList.Clear();
                        IsCheckRunning = false;
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_PublishBtnIsEnableMessage", false));
                        MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_BatchPublishBtnIsEnableMessage", false));
                    }
                });
        }

        // 检查所有可能的问题，并将它们添加到 pageErrorList
        private ObservableCollection<ScheduleErrorData> ScheduleCheckTask(ScheduleData? scheduleModel, DeviceModel deviceModel)
        {
            // Holds the same lock as ProgramCheckTask; the nested ProgramCheckTask calls below
            // re-enter it on the same thread.
            lock (lockObj)
            {
                ObservableCollection<ScheduleErrorData> scheduleErrorDatas = new ObservableCollection<ScheduleErrorData>();


                ObservableCollection<Schedule2PlaylistModel> schedule2Playlists = new ObservableCollection<Schedule2PlaylistModel>(NormalSingleton<Schedule2PlaylistManager>.Instance.QueryScheduleRelationsByScheduleUuid(scheduleModel.Uuid));
                // Returning null rather than an empty list lets the result delegate tell "no
                // playlists in the schedule" apart from "playlists without errors".
                if (schedule2Playlists.Count == 0)
                {
                    return null;
                }
                // Relations are grouped by PlaylistUuid, keeping the first one, so a playlist
                // referenced twice is checked once and ToDictionary never meets a duplicate key.
                // Each key is then resolved with QueryPlayList.
                if (schedule2Playlists.Any())
                {
                    // 查询出节目数据
                    Dictionary<string, Schedule2PlaylistModel> relationMap = schedule2Playlists
                        .GroupBy(r => r.PlaylistUuid)
                        .Select(g => g.First())
                        .ToDictionary(r => r.PlaylistUuid, r => r);
                    Dictionary<string, PlayListData> playListModel = relationMap.Keys.Select(guid => new { Guid = guid, Model = NormalSingleton<PlayListManager>.Instance.QueryPlayList(guid) }).ToDictionary(x => x.Guid, x => x.Model);

                    // 逐个校验节目单节目异常
                    foreach (var item in playListModel)
                    {
                        string guid = item.Key;
                        PlayListData model = item.Value;
                        // A relation whose playlist could not be loaded becomes a
                        // ScheduleProgramNotExist error. It is named by the relation's
                        // ConstraintName when a relation matches and by an empty string otherwise.
                        if (model is null)
                        {
                            string alias = string.Empty;
                            relationMap.TryGetValue(guid, out Schedule2PlaylistModel match);
                            if (match is not null)
                            {
                                alias = match.ConstraintName;
                            }

                            // 计划表节目不存在
                            var pageErrorList = new ObservableCollection<PageErrorData>();
                            var pageErrorData = new PageErrorData();
                            pageErrorData.PlayListUuid = guid;
                            pageErrorData.ScheduleUuid = scheduleModel.Uuid;
                            // This error gets the schedule delete action but no ignore action, and
                            // its page entry sets only the playlist and schedule UUIDs.
                            var errorContent = new ErrorContent(PublishErrorType.ScheduleProgramNotExist, pageErrorData);
                            errorContent.DeleteAction = Schedule_DeleteAction;
                            pageErrorData.Errors.Add(errorContent);
                            pageErrorList.Add(pageErrorData);
                            scheduleErrorDatas.Add(new ScheduleErrorData
                            {
                                PlayListUuid = guid,
                                PlayListName = alias,
                                PageErrors = pageErrorList
                            });
                            continue;
                        }
                        // Each loaded playlist goes through the full program check with the
                        // schedule actions, so its errors can be deleted or ignored from the
                        // schedule view. Playlists with no errors left are not added to the
                        // result.
                        var pageErrors = ProgramCheckTask(model, deviceModel, Schedule_DeleteAction, Schedule_IngoreAction);
                        if (pageErrors.Count > 0)
                        {
                            scheduleErrorDatas.Add(new ScheduleErrorData
                            {
                                PlayListUuid = model.Uuid,
                                PlayListName = model.Name,
                                PageErrors = pageErrors
                            });
                        }
                    }
                }

                return scheduleErrorDatas;
            }
        }

        #endregion

        #region 自动校验机制(触发播放时间表) - 替换原方法

        /// <summary>
        /// 自动校验时间表下的所有节目(触发播放时间表时进行校验所有节目,校验逻辑替换完成,不再调用原始方法逻辑)
        /// </summary>
        /// <param name="playListModel">节目播放列表数据</param>
        /// <returns>节目是否健康           true:表示节目健康    false:表示节目不健康</returns>
        public bool ProgramCheckTask_ScheduleProgram(PlayListData playListModel)
        {
            // Health check used when a schedule is played. It runs only the device-independent
            // detectors (empty pages and containers, missing or invalid media, oversized tables),
            // attaches no delete or ignore actions, and does not touch either cached list.
            var pageErrorList = new ObservableCollection<PageErrorData>();

            // 检查播放列表是否为空
            if (playListModel.SceneItems.Count == 0)
            {
                // No scenes counts as unhealthy here, unlike ProgramCheckTask, where an empty
                // playlist yields no errors.
                return false;
            }

            // 检查播放列表是否为空
            GetPlayListEmpty(playListModel, pageErrorList, null, null);
            // 检查文件是否丢失
            GetMediaNotExsit(playListModel, pageErrorList, null, null);
            // 检查表格组件是否超限（Anim 单表格最大单元格数 10000）
            GetTableOverLimit(playListModel, pageErrorList, null);
            // 清理不含任何异常项的 PageErrorData（仅保留含异常项的 PageErrorData）
            CleanPageErrorList(pageErrorList);

            // 处理空白的节目信息
            if (pageErrorList.Any(x => x.Errors.Any(y => y.PublishErrorType == PublishErrorType.PageExistEmpty)))
            {
                // Only one tip is set, by priority: empty page first, then empty widget container,
                // then missing media. Other error types, such as TableOverLimit or an empty
                // address, still make the result false but leave ProgramCheckErrorTip unchanged.
                // The playlist is healthy only when no page kept an error after
                // CleanPageErrorList.
                playListModel.ProgramCheckErrorTip = ResourceDictionaryManager.GetResource("PublishCheck_Schedule_Program_PageEmptyTip");
            }
            // 处理空白的组件信息
            else if (pageErrorList.Any(x => x.Errors.Any(y => y.PublishErrorType == PublishErrorType.WidgetExistEmpty)))
            {
                playListModel.ProgramCheckErrorTip = ResourceDictionaryManager.GetResource("PublishCheck_Schedule_Program_WidgetEmptyTip");
            }
            // 处理丢失的媒体文件信息
            else if (pageErrorList.Any(x => x.Errors.Any(y => y.PublishErrorType == PublishErrorType.MediaNotExist)))
            {
                playListModel.ProgramCheckErrorTip = ResourceDictionaryManager.GetResource("PublishCheck_Schedule_Program_MediaNotExistTip");
            }
            // 检查是否有节目异常
            // 返回结果
            return pageErrorList.Count == 0;

        }
        #endregion
        #endregion

        public bool IsOverSpec(PlayListData playListModel, DeviceModel deviceModel)
        {
            bool isOverSpec = false;
            // Media info is gathered first, and if that step fails the playlist counts as not over
            // spec.
            OverspecManager overspecManager = new OverspecManager();
            // 获取节目媒体信息
            Brireria.Core.Program.Overspec.DAL.ProgramData programData = new Brireria.Core.Program.Overspec.DAL.ProgramData();
            if (overspecManager.GetMediaInfo(playListModel, deviceModel, ref programData))
            {
                // 判断节目是否超规格
                Brireria.Core.Program.Overspec.DAL.ProgramData overData = new();
                isOverSpec = overspecManager.IsOverSpec(programData, ref overData);
            }
            return isOverSpec;
        }

        // 是否是空播放列表
        public bool IsPlayListEmpty(PlayListData playListModel)
        {
            // JtProgram playlists are never reported empty. Any other playlist is empty when it
            // has no scenes, or when at least one scene's page reports IsExistsBlankPage.
            if (playListModel.ProgramType == ProgramType.JtProgram)
            {
                return false;
            }
            if (playListModel.SceneItems.Count == 0)
            {
                return true;
            }
            bool isPageEmpty = false;
            foreach (SceneData sceneItem in playListModel.SceneItems)
            {
                if (sceneItem.Page.IsExistsBlankPage)
                {
                    isPageEmpty = true;
                    break;
                }
            }
            return isPageEmpty;
        }

        /// <summary>
        /// 获取节目是否超规格
        /// </summary>
        /// <param name="playListModel"></param>
        /// <param name="deviceModel"></param>
        public void GetOverSpec(PlayListData playListModel, DeviceModel deviceModel, ObservableCollection<PageErrorData> pageErrorList)
        {
            // Returns without adding anything when media info cannot be collected, when there are
            // no pages, or when OverspecManager finds nothing over spec.
            OverspecManager overspecManager = new OverspecManager();
            // 获取节目媒体信息
            Brireria.Core.Program.Overspec.DAL.ProgramData programData = new Brireria.Core.Program.Overspec.DAL.ProgramData();
            if (!overspecManager.GetMediaInfo(playListModel, deviceModel, ref programData))
            {
                return;
            }

            if (programData.PageItems == null || programData.PageItems.Count == 0)
            {
                return;
            }

            // 判断节目是否超规格
            Brireria.Core.Program.Overspec.DAL.ProgramData overData = new();
            if (!overspecManager.IsOverSpec(programData, ref overData))
            {
                return;
            }

            // Only pages whose actual window count is above the allowed maximum produce an error.
            // Example: maxWindowCount 4 with ActualWindowCount 6 gives an OverSpec error whose
            // detail is formatted with 6 and whose suggestion with 4; equal counts give no error.
            foreach (Brireria.Core.Program.Overspec.DAL.PageInfo pageInfo in overData.PageItems.Select(pageWindows => pageWindows.PageInfo))
            {
                if (pageInfo.overSpecThroughput.maxWindowCount < pageInfo.overSpecThroughput.ActualWindowCount)
                {
                    // Matched by page name, unlike the other detectors, which match by scene UUID.
                    // An over-spec page with no entry of that name adds a new entry named
                    // "default".
                    PageErrorData pageErrorData = pageErrorList.FirstOrDefault(p => p.PageName == pageInfo.pageName);
                    if (pageErrorData == null)
                    {
                        pageErrorData = new PageErrorData
                        {
                            PageName = "default"
                        };
                        pageErrorList.Add(pageErrorData);
                    }

                    // Each over-spec page adds its own ErrorContent, without delete or ignore
                    // actions. A result holding only OverSpec errors is what lets batch publish
                    // stay enabled.
                    ErrorContent errorContent = new ErrorContent(PublishErrorType.OverSpec, pageErrorData)
                    {
                        PlaylistThumbnail = "Program_MediaNotExsitDrawingImage",
                        ErrorTypeDetail = string.Format(ResourceDictionaryManager.GetResource("PublishCheck_Overspec_ErrorTypeDetail"), pageInfo.overSpecThroughput.ActualWindowCount),
                        ErrorSuggestion = string.Format(ResourceDictionaryManager.GetResource("PublishCheck_Overspec_ErrorSuggestion"), pageInfo.overSpecThroughput.maxWindowCount)
                    };
                    pageErrorData.Errors.Add(errorContent);
                }
            }
        }

        /// <summary>
        /// 播放列表是否为空
        /// </summary>
        public void GetPlayListEmpty(PlayListData playListModel, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // JtPlayListData playlists skip the page-empty rule, but their containers are still
            // checked.
            bool isJToRProgram = playListModel is Brireria.Core.Program.Models.JtPlayListData;
            // One entry per scene is added before any check so that later detectors can find it by
            // SceneUuid. Entries left without errors are pruned by CleanPageErrorList.
            foreach (SceneData sceneItem in playListModel.SceneItems.ToList())
            {
                PageErrorData pageErrorData = new PageErrorData();
                pageErrorData.PlayListUuid = playListModel.Uuid;
                pageErrorData.SceneUuid = sceneItem.Uuid;
                pageErrorData.PageName = sceneItem.Page.Name;
                pageErrorList.Add(pageErrorData);
                // A page with no containers gets a single PageExistEmpty error, and the container
                // loop below is skipped for it.
                if (!isJToRProgram && sceneItem.Page.WidgetContainers.Count == 0)
                {
                    // 页面组件是否为空
                    ErrorContent errorContent = new ErrorContent(PublishErrorType.PageExistEmpty, pageErrorData);
                    errorContent.DeleteAction = DeleteAction;
                    errorContent.IngoreAction = IngoreAction;
                    pageErrorData.Errors.Add(errorContent);
                    continue;
                }
                // A container with null Contents, or with no widgets, is recorded as one more item
                // of the page's WidgetExistEmpty error.
                foreach (WidgetContainerData widgetContainerData in sceneItem.Page.WidgetContainers.ToList())
                {
                    // 避免战斗机打开节目 - 组件容器为空
                    if (widgetContainerData.Contents == null)
                    {
                        SingleErrorData md = new SingleErrorData
                        {
                            WidgetContainerUuid = widgetContainerData.Uuid,
                        };
                        SetSingleErrorDataToPageErrorList(md: md, pageErrorData: pageErrorData, DeleteAction: DeleteAction, IngoreAction: IngoreAction);
                        continue;
                    }
                    // 避免战斗机打开节目 - 组件容器内 组件为空
                    else if (widgetContainerData.Contents != null && widgetContainerData.Contents.Widgets.Count == 0)
                    {
                        SingleErrorData md = new SingleErrorData
                        {
                            WidgetContainerUuid = widgetContainerData.Uuid,
                        };
                        SetSingleErrorDataToPageErrorList(md: md, pageErrorData: pageErrorData, DeleteAction: DeleteAction, IngoreAction: IngoreAction);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// 设置单参考组件错误数据(WHY:用于组合错误数据的)
        /// </summary>
        /// <param name="md">错误数据</param>
        private void SetSingleErrorDataToPageErrorList(SingleErrorData md, PageErrorData pageErrorData, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // One WidgetExistEmpty error per page collects every empty container, and its actions
            // are set only when it is first created. Example: two empty containers on one page
            // give one ErrorContent holding two SingleErrorData items.
            var errorContent = pageErrorData.Errors.FirstOrDefault(p => p.PublishErrorType == PublishErrorType.WidgetExistEmpty);
            if (errorContent == null)
            {
                errorContent = new ErrorContent(PublishErrorType.WidgetExistEmpty, pageErrorData);
                errorContent.DeleteAction = DeleteAction;
                errorContent.IngoreAction = IngoreAction;
                pageErrorData.Errors.Add(errorContent);
            }

            errorContent.ErrorDataLists.Add(md);
        }

        /// <summary>
        /// 素材文件丢失
        /// </summary>
        public void GetMediaNotExsit(PlayListData playListModel, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // For each scene, widget media is checked first and then the audio list attached to
            // the page's border.
            foreach (SceneData sceneItem in playListModel.SceneItems.ToList())
            {
                // 素材文件丢失 - 页面组件列表集合
                GetMediaNotExsit_WidgetContainers(sceneItem.Uuid, sceneItem.Page.WidgetContainers, pageErrorList, DeleteAction, IngoreAction);
                // 素材文件丢失 - 音乐播放信息
                GetMediaNotExsit_AudioListData(sceneItem.Uuid, sceneItem.Page.Border, pageErrorList, DeleteAction, IngoreAction);
            }
        }

        /// <summary>
        /// 素材文件丢失 - 页面组件列表集合
        /// </summary>
        private void GetMediaNotExsit_WidgetContainers(Guid sceneUuid, ObservableCollection<WidgetContainerData> WidgetContainers, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetContainerData widgetContainer in WidgetContainers.ToList())
            {
                // Containers with null Contents are skipped here because GetPlayListEmpty already
                // reports them.
                if (widgetContainer.Contents == null)
                {
                    continue;
                }
                // 页面组件丢失
                GetMediaNotExsit_Widgets(sceneUuid, widgetContainer.Uuid, widgetContainer.Contents.Widgets, pageErrorList, DeleteAction, IngoreAction);
            }
        }

        /// <summary>
        /// 素材文件丢失 - 组件集合
        /// </summary>
        private void GetMediaNotExsit_Widgets(Guid sceneUuid, Guid WidgetContainerUuid, ObservableCollection<WidgetData> Widgets, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetData widgetItem in Widgets.ToList())
            {
                // 特殊组件不进行文件丢失检查
                if (widgetItem.Type == MediaTypeEnum.HDMI.ToString())
                {
                    // HDMI widgets have no file to check; the HDMI rule handles them instead.
                    continue;
                }
                // Tables are not checked as files; GetTableOverLimit checks them.
                if (widgetItem.Type == MediaTypeEnum.TABLE.ToString())
                {
                    continue;
                }
                // Address-based widgets and office widgets go through their own checks. Any other
                // widget is reported missing only when it has a non-empty OriginalDataSource that
                // FileHelper.IsExistFile does not find, so a widget without a source path is never
                // flagged.
                if (widgetItem.Type == MediaTypeEnum.STREAM_MEDIA.ToString())
                {
                    CheckStreamMediaAddressIsEmpty(widgetItem, sceneUuid, WidgetContainerUuid, pageErrorList, DeleteAction, IngoreAction);
                }
                else if (widgetItem.Type == MediaTypeEnum.HTML.ToString())
                {
                    CheckHtmlAddressIsEmpty(widgetItem, sceneUuid, WidgetContainerUuid, pageErrorList, DeleteAction, IngoreAction);
                }
                else if (widgetItem.Type == MediaTypeEnum.SIMPLE_RSS.ToString())
                {
                    CheckRssAddressIsEmpty(widgetItem, sceneUuid, WidgetContainerUuid, pageErrorList, DeleteAction, IngoreAction);
                }
                else if (widgetItem.Type == MediaTypeEnum.OfficeControl.ToString())
                {
                    CheckOfficeToImage(widgetItem, sceneUuid, WidgetContainerUuid, pageErrorList, DeleteAction, IngoreAction);
                }
                else if (!string.IsNullOrEmpty(widgetItem.OriginalDataSource) && !FileHelper.IsExistFile(widgetItem.OriginalDataSource))
                {
                    SingleErrorData md = new SingleErrorData
                    {
                        WidgetContainerUuid = WidgetContainerUuid,
                        WidgetUuid = widgetItem.Uuid,
                        FileName = widgetItem.DataSource,
                        FilePath = widgetItem.OriginalDataSource,
                        Type = widgetItem.Type,
                    };
                    SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.MediaNotExist, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }

        /// <summary>
        /// 检查Office的转换结果
        /// </summary>
        /// <param name="widgetItem"></param>
        /// <param name="sceneUuid"></param>
        /// <param name="widgetContainerUuid"></param>
        /// <param name="pageErrorList"></param>
        /// <param name="DeleteAction"></param>
        /// <param name="IngoreAction"></param>
        private void CheckOfficeToImage(WidgetData widgetItem, Guid sceneUuid, Guid widgetContainerUuid, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // The source path comes from the office metadata and falls back to OriginalDataSource
            // when that path is blank.
            var officeData = widgetItem.GetMetadata<Brireria.Core.Program.Models.JsonModel.Office.OfficeData>();
            var officeOrgPath = officeData?.OfficeOrgPath;
            if (string.IsNullOrWhiteSpace(officeOrgPath))
            {
                officeOrgPath = widgetItem.OriginalDataSource;
            }
            // A named source that no longer exists is reported as MediaNotExist. When the source
            // exists, or no path is known at all, the converted images decide the outcome.
            if (!String.IsNullOrWhiteSpace(officeOrgPath) && !FileHelper.IsExistFile(officeOrgPath))
            {
                var md = new SingleErrorData
                {
                    WidgetContainerUuid = widgetContainerUuid,
                    WidgetUuid = widgetItem.Uuid,
                    FileName = widgetItem.DataSource,
                    FilePath = officeOrgPath,
                    Type = widgetItem.Type,
                };
                SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.MediaNotExist, pageErrorList, DeleteAction, IngoreAction);
            }
            else
            {
                // At least one converted image means the widget passes. Otherwise the error is
                // OfficeAnalysisInProgress while the metadata says conversion is still running,
                // and OfficeAnalysisFailed in every other case, including when no metadata could
                // be read.
                if (officeData != null && officeData.ImagePaths.Count > 0)
                {
                    return;
                }

                var md = new SingleErrorData
                {
                    WidgetContainerUuid = widgetContainerUuid,
                    WidgetUuid = widgetItem.Uuid,
                    FileName = widgetItem.DataSource,
                    FilePath = officeOrgPath ?? widgetItem.OriginalDataSource,
                    Type = widgetItem.Type,
                };
                if (officeData != null && officeData.IsOfficeAnalysisInProgress)
                {
                    SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.OfficeAnalysisInProgress, pageErrorList, DeleteAction, IngoreAction);
                    return;
                }

                SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.OfficeAnalysisFailed, pageErrorList, DeleteAction, IngoreAction);
            }
        }

        /// <summary>
        /// 素材文件丢失 - 流媒体组件 - 地址是否为空
        /// </summary>
        private void CheckStreamMediaAddressIsEmpty(WidgetData widgetItem, Guid sceneUuid, Guid widgetContainerUuid, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            Brireria.Core.Program.Models.JsonModel.SteamMediaData media = widgetItem.GetMetadata<Brireria.Core.Program.Models.JsonModel.SteamMediaData>();
            // && binds tighter than ||, so this returns when the metadata is missing, or when the
            // URL is non-blank and at most MAX_ADDRESS_LENGTH characters long. A blank URL, or one
            // of 70000 characters, is reported as StreamMediaAddressIsEmpty.
            if (media == null || !String.IsNullOrWhiteSpace(media.ModelData.Url) && media.ModelData.Url.Length <= MAX_ADDRESS_LENGTH)
            {
                return;
            }

            var md = new SingleErrorData
            {
                WidgetContainerUuid = widgetContainerUuid,
                WidgetUuid = widgetItem.Uuid,
                FileName = widgetItem.DataSource,
                FilePath = widgetItem.OriginalDataSource,
                Type = widgetItem.Type,
            };
            SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.StreamMediaAddressIsEmpty, pageErrorList, DeleteAction, IngoreAction);
        }

        /// <summary>
        /// 素材文件丢失 - Rss组件 - 地址是否为空
        /// </summary>
        private void CheckRssAddressIsEmpty(WidgetData widgetItem, Guid sceneUuid, Guid widgetContainerUuid, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            RssMediaInfo media = widgetItem.GetMetadata<RssMediaInfo>();
            // Same shape, but the address checked is the widget's DataSource. The RSS metadata
            // must still be readable; if it is not, no error is reported.
            if (media == null || !String.IsNullOrWhiteSpace(widgetItem.DataSource) && widgetItem.DataSource.Length <= MAX_ADDRESS_LENGTH)
            {
                return;
            }
            var md = new SingleErrorData
            {
                WidgetContainerUuid = widgetContainerUuid,
                WidgetUuid = widgetItem.Uuid,
                FileName = widgetItem.DataSource,
                FilePath = widgetItem.OriginalDataSource,
                Type = widgetItem.Type,
            };
            SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.RssAddressIsEmpty, pageErrorList, DeleteAction, IngoreAction);
        }

        /// <summary>
        /// 素材文件丢失 - Html组件 - 地址是否为空
        /// </summary>
        private void CheckHtmlAddressIsEmpty(WidgetData widgetItem, Guid sceneUuid, Guid widgetContainerUuid, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // HTML widgets need no metadata: a blank DataSource, or one longer than
            // MAX_ADDRESS_LENGTH characters, is reported.
            if (!String.IsNullOrWhiteSpace(widgetItem.DataSource) && widgetItem.DataSource.Length <= MAX_ADDRESS_LENGTH)
            {
                return;
            }
            var md = new SingleErrorData
            {
                WidgetContainerUuid = widgetContainerUuid,
                WidgetUuid = widgetItem.Uuid,
                FileName = widgetItem.DataSource,
                FilePath = widgetItem.OriginalDataSource,
                Type = widgetItem.Type,
            };
            SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.HtmlAddressIsEmpty, pageErrorList, DeleteAction, IngoreAction);
        }

        /// <summary>
        /// 素材文件丢失 - 音乐播放信息
        /// </summary>
        public void GetMediaNotExsit_AudioListData(Guid sceneUuid, Border border, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // Border audio entries are only checked for file existence, and entries with an empty
            // originalDataSource are skipped. The resulting items have no container or widget UUID
            // and are typed AUDIO.
            AudioListData? audioListData = border.AudioListData;
            if (audioListData == null)
            {
                return;
            }
            // 音乐播放信息
            foreach (Brireria.Core.Program.Models.JsonModel.AudioDetail audioItem in audioListData.audioList)
            {
                if (!string.IsNullOrEmpty(audioItem.originalDataSource) && !FileHelper.IsExistFile(audioItem.originalDataSource))
                {
                    var md = new SingleErrorData
                    {
                        FileName = audioItem.dataSource,
                        FilePath = audioItem.originalDataSource,
                        Type = MediaTypeEnum.AUDIO.ToString(),
                    };
                    SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.MediaNotExist, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }

        /// <summary>
        /// 设置组件和媒体数据到pageErrorList列表
        /// </summary>
        /// <param name="md">错误数据</param>
        private void SetMediaDataToPageErrorList(Guid sceneUuid, SingleErrorData md, PublishErrorType errorType, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // Errors attach to the scene's entry, normally the one created by GetPlayListEmpty.
            // When no entry exists, for example when a detector is called on its own, a new entry
            // with that scene UUID and page name "default" is added.
            var pageErrorData = pageErrorList.FirstOrDefault(p => p.SceneUuid == sceneUuid);
            if (pageErrorData == null)
            {
                pageErrorData = new PageErrorData
                {
                    SceneUuid = sceneUuid,
                    PageName = "default",
                };
                pageErrorList.Add(pageErrorData);
            }
            // One ErrorContent per error type per page collects all matching items, and the delete
            // and ignore actions of the call that created it are the ones kept. Example: two
            // missing images in one scene produce one MediaNotExist error with two items.
            var errorContent = pageErrorData.Errors.FirstOrDefault(p => p.PublishErrorType == errorType);
            if (errorContent == null)
            {
                errorContent = new ErrorContent(errorType, pageErrorData);
                errorContent.DeleteAction = DeleteAction;
                errorContent.IngoreAction = IngoreAction;
                pageErrorData.Errors.Add(errorContent);
            }

            errorContent.ErrorDataLists.Add(md);
        }

        /// <summary>
        /// 检查HDMI设备是否支持
        /// </summary>
        public void GetIsHDMIINSupport(PlayListData playListModel, DeviceModel deviceModel, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // No device, or a device without SFConfig, skips the rule. Otherwise HDMI widgets are
            // reported only when the device's play configuration has MediaHdmi set to false.
            if (playListModel == null || deviceModel == null || deviceModel.SFConfig == null)
            {
                return;
            }
            if (!deviceModel.SFConfig.ConfigInfo.PlayManager.MediaHdmi)
            {
                foreach (SceneData sceneItem in playListModel.SceneItems.ToList())
                {
                    // HDMI检查 - 页面组件列表集合
                    GetHDMI_WidgetContainers(sceneItem.Uuid, sceneItem.Page.WidgetContainers, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }

        /// <summary>
        /// HDMI检查 - 页面组件列表集合
        /// </summary>
        private void GetHDMI_WidgetContainers(Guid sceneUuid, ObservableCollection<WidgetContainerData> WidgetContainers, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetContainerData widgetContainer in WidgetContainers.ToList())
            {
                if (widgetContainer.Contents == null)
                {
                    continue;
                }
                // HDMI检查 - 组件集合
                GetHDMI_Widgets(sceneUuid, widgetContainer.Uuid, widgetContainer.Contents.Widgets, pageErrorList, DeleteAction, IngoreAction);
            }
        }

        /// <summary>
        /// HDMI检查 - 组件集合
        /// </summary>
        private void GetHDMI_Widgets(Guid sceneUuid, Guid WidgetContainerUuid, ObservableCollection<WidgetData> Widgets, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetData widgetItem in Widgets.ToList())
            {

                // Widgets with a null Type are skipped before the comparison.
                if (widgetItem.Type == null)
                {
                    continue;
                }

                // Each HDMI widget becomes one more item of the scene's single UnSupportHDMI
                // error.
                if (widgetItem.Type == MediaTypeEnum.HDMI.ToString())
                {
                    var md = new SingleErrorData
                    {
                        WidgetContainerUuid = WidgetContainerUuid,
                        WidgetUuid = widgetItem.Uuid,
                        FileName = widgetItem.DataSource,
                        FilePath = widgetItem.OriginalDataSource,
                        Type = widgetItem.Type,
                    };
                    SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.UnSupportHDMI, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }



        /// <summary>
        /// 检查是否支持环境媒体
        /// </summary>
        public void GetIsEnvironmentMediaSupport(PlayListData playListModel, DeviceModel deviceModel, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            // Same gating as the HDMI rule, using the EnvironmentalMedia setting. When it is
            // false, every RT_MEDIA widget is reported as UnSupportNoEnvironmentMedia.
            if (playListModel == null || deviceModel == null || deviceModel.SFConfig == null)
            {
                return;
            }
            if (!deviceModel.SFConfig.ConfigInfo.PlayManager.EnvironmentalMedia)
            {
                foreach (SceneData sceneItem in playListModel.SceneItems.ToList())
                {
                    // 环境信息检查
                    GetEnvironmentMedia_WidgetContainers(sceneItem.Uuid, sceneItem.Page.WidgetContainers, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }

        /// <summary>
        /// 环境信息检查
        /// </summary>
        /// <param name="widgetContainers"></param>
        private void GetEnvironmentMedia_WidgetContainers(Guid sceneUuid, ObservableCollection<WidgetContainerData> widgetContainers, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetContainerData widgetContainerItem in widgetContainers.ToList())
            {
                if (widgetContainerItem.Contents == null)
                {
                    continue;
                }
                // 环境信息检查 - 组件集合
                GetEnvironmentMedia_Widgets(sceneUuid, widgetContainerItem.Uuid, widgetContainerItem.Contents.Widgets, pageErrorList, DeleteAction, IngoreAction);
            }
        }

        /// <summary>
        /// 环境信息检查
        /// </summary>
        /// <param name="widgets"></param>
        private void GetEnvironmentMedia_Widgets(Guid sceneUuid, Guid widgetContainerUuid, ObservableCollection<WidgetData> widgets, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction, Action<ErrorContent> IngoreAction)
        {
            foreach (WidgetData widgetItem in widgets.ToList())
            {
                if (widgetItem.Type == null)
                {
                    continue;
                }

                // 不支持的环境媒体
                if (widgetItem.Type == MediaTypeEnum.RT_MEDIA.ToString())
                {
                    // Grouped per scene, like the HDMI items.
                    var md = new SingleErrorData
                    {
                        WidgetContainerUuid = widgetContainerUuid,
                        WidgetUuid = widgetItem.Uuid,
                        FileName = widgetItem.DataSource,
                        FilePath = widgetItem.OriginalDataSource,
                        Type = widgetItem.Type,
                    };
                    SetMediaDataToPageErrorList(sceneUuid, md, PublishErrorType.UnSupportNoEnvironmentMedia, pageErrorList, DeleteAction, IngoreAction);
                }
            }
        }

        /// <summary>
        /// 检查表格组件是否超限：单表格最大单元格数 MaxTableCells (10000)。
        /// 超限的表格组件按“组件级”异常挂载：
        /// 组装 SingleErrorData(WidgetContainerUuid/WidgetUuid/Type=TABLE) 并
        /// SetMediaDataToPageErrorList(scene, _, TableOverLimit, ...)。
        /// 读取行列数走 GetMetadata&lt;TableInfo&gt;() 反序列化（见 CheckTableWidgetCells）。
        /// </summary>
        public void GetTableOverLimit(PlayListData playListModel, ObservableCollection<PageErrorData> pageErrorList, Action<ErrorContent> DeleteAction)
        {
            // Null Contents or Widgets are treated as empty, so containers without widgets are
            // passed over here.
            foreach (SceneData sceneItem in playListModel.SceneItems.ToList())
            {
                foreach (WidgetContainerData widgetContainerData in sceneItem.Page.WidgetContainers.ToList())
                {
                    foreach (WidgetData widgetItem in (widgetContainerData.Contents?.Widgets ?? new ObservableCollection<WidgetData>()).ToList())
                    {
                        if (widgetItem.Type != MediaTypeEnum.TABLE.ToString())
                        {
                            continue;
                        }

                        // The limit and the arithmetic are shared with CheckTableWidgetCells. A
                        // table whose metadata is missing is logged there and not reported.
                        var (isOverSpec, cellCount) = CheckTableWidgetCells(widgetItem);
                        if (!isOverSpec)
                        {
                            continue;
                        }

                        NLogHelper.LogWarn(LogModuleType.ErrorCheck,
                            $"[TableOverLimit] 实时校验发现超限表格 cells={cellCount} limit={MaxTableCells} widget={widgetItem.Uuid} file={widgetItem.DataSource}");
                        var md = new SingleErrorData
                        {
                            WidgetContainerUuid = widgetContainerData.Uuid,
                            WidgetUuid = widgetItem.Uuid,
                            FileName = widgetItem.DataSource,
                            FilePath = widgetItem.OriginalDataSource,
                            Type = widgetItem.Type,
                        };
                        // The ignore action is passed as null, so a table-limit error can be
                        // deleted but not ignored.
                        SetMediaDataToPageErrorList(sceneItem.Uuid, md, PublishErrorType.TableOverLimit, pageErrorList, DeleteAction, null);
                    }
                }
            }
        }

        /// <summary>
        /// 清理不含任何异常项的 PageErrorData（仅保留含异常项的 PageErrorData）。
        /// </summary>
        private void CleanPageErrorList(ObservableCollection<PageErrorData> pageErrorList)
        {
            // The entries to remove are copied to a list first, because removing from an
            // ObservableCollection while enumerating it throws.
            foreach (PageErrorData pageErrorData in pageErrorList.Where(p => !p.Errors.Any()).ToList())
            {
                pageErrorList.Remove(pageErrorData);
            }
        }
        #endregion

        #region 节目异常Items 点击操作 - 忽略操作
        public void OnProgramCheckIgnoreAction(ErrorContent errorContent)
        {
            // Ignoring an HDMI or environment-media error turns that whole rule off until a check
            // entry sees a different playlist, schedule or device. Other error types are only
            // removed from the list.
            if (errorContent.PublishErrorType == PublishErrorType.UnSupportHDMI)
            {
                IsIgnoreHdmi = true;
            }
            else if (errorContent.PublishErrorType == PublishErrorType.UnSupportNoEnvironmentMedia)
            {
                IsIgnoreNoEnvironmentMedia = true;
            }
            // Iterates a copy so that pages can be removed. The ErrorContent is removed from
            // whichever page holds it, and that page is dropped when it has no errors left. Errors
            // of the same type on other pages stay until the next check.
            _pageErrorList.ToList().ForEach(pageErrorData =>
            {
                if (pageErrorData.Errors.Remove(errorContent) && pageErrorData.Errors.Count == 0)
                {
                    _pageErrorList.Remove(pageErrorData);
                    return;
                }

            });
            // Recomputes the buttons, so ignoring the last error that is not OverSpec can enable
            // batch publish again.
            SetIsProgramPublishBtnEnable();
        }

        public void OnScheduleCheckIgnoreAction(ErrorContent errorContent)
        {
            if (errorContent.PublishErrorType == PublishErrorType.UnSupportHDMI)
            {
                IsIgnoreHdmi = true;
            }
            else if (errorContent.PublishErrorType == PublishErrorType.UnSupportNoEnvironmentMedia)
            {
                IsIgnoreNoEnvironmentMedia = true;
            }
            // The playlist entry is found through the playlist UUID stored on the error's page
            // entry. When no entry matches, nothing is removed and the buttons are not refreshed.
            string playListUuid = errorContent.PageErrorData.PlayListUuid;
            ScheduleErrorData? scheduleErrorData = _scheduleErrorList.FirstOrDefault(p => p.PlayListUuid == playListUuid);
            if (scheduleErrorData == null)
            {
                return;
            }
            // Same removal as the program handler, limited to this playlist's pages. A playlist
            // entry with no pages left is then removed from the schedule list.
            scheduleErrorData.PageErrors.ToList().ForEach(pageErrorData =>
            {
                if (pageErrorData.Errors.Remove(errorContent) && pageErrorData.Errors.Count == 0)
                {
                    scheduleErrorData.PageErrors.Remove(pageErrorData);
                    return;
                }

            });
            if (scheduleErrorData.PageErrors.Count == 0)
            {
                _scheduleErrorList.Remove(scheduleErrorData);
            }
            SetIsSchedulePublishBtnEnable();
        }
        #endregion
    }
}
