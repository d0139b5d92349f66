/*
 * Shows the programs stored on one selected device, either picked alone or from a device group,
 * and lets the user play, pause or resume them. Selection changes, searches and message-center
 * events all funnel into InitDeviceProgramList, which passes through a 300 ms debouncer into
 * UpdateDeviceProgramList. That method fetches one page through the device program service and
 * maps it into ProgramList. A revision counter, the selected serial number and the committed
 * keyword are captured per request, and results no longer matching them are discarded. The
 * _isLoading flag allows one load at a time, and a refresh asked for meanwhile is replayed when it
 * ends. OnLoaded and OnUnLoad subscribe and unsubscribe the same four message handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Brireria.UI.Common.View;
using Brireria.Bll.Device.Control;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.UI.MonitorControl.Helper;
using Brireria.Base.Log;
using Brireria.Core.Device.Events.Status;
using Base.MessageCenter;
using Brireria.Bll.Model.Device;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using System.Windows;
using Brireria.UI.Common.Enum;
using Brireria.Core.Device.Program.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Core.Program.Model.Data;
using Microsoft.Practices.Composite;
using Microsoft.Practices.Composite.Presentation.Commands;


namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    public class MonitorHomeProgramViewModel : AbsSettingViewModel
    {
        /// <summary>
        /// Template and paging state: each load copies its options into a fresh request, and Page
        /// is written back only when a current, non-null result is applied, so the next load-more
        /// asks for Page + 1.
        /// </summary>
        private readonly GetDeviceProgramRequest _getDeviceProgramRequest = new GetDeviceProgramRequest();

        private string _noDataTips = ResourceDictionaryManager.GetResource("Program_NoneText")!;

        /// <summary>
        /// True while UpdateDeviceProgramList runs; meanwhile refreshes only set
        /// _pendingProgramListRefresh and load-more calls are dropped.
        /// </summary>
        private bool _isLoading;
        /// <summary>
        /// Incremented by every InitDeviceProgramList call, by OnUnLoad and by local item removal;
        /// a load applies its response only if the revision it captured still equals this value.
        /// </summary>
        private long _programListRevision;
        /// <summary>
        /// Set when a refresh is asked for during a load; the load's finally block clears it and
        /// starts one new refresh for the then-current selection.
        /// </summary>
        private bool _pendingProgramListRefresh;
        private bool _programListUnloaded;
        /// <summary>
        /// True once a refresh has applied its result; it gates reloading on unmatched play events
        /// and skipping a repeated search, and scope resets or new refreshes clear it.
        /// </summary>
        private bool _isUpdateDeviceProgramListSuccess;

        /// <summary>
        /// Set from the size of the last page received; LoadMoreItems does nothing while it is
        /// false.
        /// </summary>
        public bool HasMoreData
        {
            get { return _hasMoreData; }
            set { SetProperty(ref _hasMoreData, value); }
        }

        private bool _hasMoreData;

        public bool IsLoadingMore
        {
            get { return _isLoadingMore; }
            set { SetProperty(ref _isLoadingMore, value); }
        }

        private bool _isLoadingMore;


        public string NoDataTips
        {
            get { return _noDataTips; }
            set { SetProperty(ref _noDataTips, value); }
        }

        private ObservableCollection<TreeDeviceItemModel> _deviceList =
            new ObservableCollection<TreeDeviceItemModel>();

        public ObservableCollection<TreeDeviceItemModel> DeviceList
        {
            get { return _deviceList; }
            set { SetProperty(ref _deviceList, value); }
        }

        /// <summary>
        /// _lastSearchText is the keyword of the last applied response; _querySearchText is the
        /// keyword committed by OnSearchAction and sent with each request, while SearchText is only
        /// the bound input.
        /// </summary>
        private string _lastSearchText = string.Empty;
        private string _querySearchText = string.Empty;

        public string SearchText
        {
            get { return _searchText; }
            set { SetProperty(ref _searchText, value); }
        }

        private string _searchText = string.Empty;

        private string _selectedDeviceSn = string.Empty;

        /// <summary>
        /// The serial number is recorded even if SetProperty reports no change. When the selection
        /// changes to a device with another serial number, the list is cleared before reloading; a
        /// different object with the same serial number keeps the old items visible while
        /// reloading. For example, going from device "A" to null resets the list, and the reload
        /// then shows the select-screen tip.
        /// </summary>
        public TreeDeviceItemModel SelectDeviceModel
        {
            get { return _selectDeviceModel; }
            set
            {
                var previousSn = _selectDeviceModel?.SN ?? string.Empty;
                _selectedDeviceSn = value?.SN ?? string.Empty;
                if (SetProperty(ref _selectDeviceModel, value))
                {
                    if (previousSn != _selectedDeviceSn)
                    {
                        ResetProgramListForScopeChange();
                    }
                    InitDeviceProgramList(_selectDeviceModel);
                }
            }
        }

        private TreeDeviceItemModel? _selectDeviceModel;

        public LoadType LoadType
        {
            get { return _loadType; }
            set { SetProperty(ref _loadType, value); }
        }

        private LoadType _loadType = LoadType.Success;


        public ObservableCollection<PlayListData> ProgramList
        {
            get { return _programList; }
            set { SetProperty(ref _programList, value); }
        }

        private ObservableCollection<PlayListData> _programList = new ObservableCollection<PlayListData>();

        public bool IsSelectedGroup
        {
            get { return _isSelectedGroup; }
            set { SetProperty(ref _isSelectedGroup, value); }
        }

        private bool _isSelectedGroup;

        /// <summary>
        /// A new command is built on each get; executing it reloads the list for the current
        /// selection.
        /// </summary>
        public ICommand ReadBackCommand => new DelegateCommand<object>(OnReadBackAction, arg => true);

        private void OnReadBackAction(object obj)
        {
            InitDeviceProgramList(SelectDeviceModel);
        }

        /// <summary>
        /// The unloaded flag is cleared first so InitDeviceProgramList accepts requests again after
        /// a previous unload.
        /// </summary>
        public override void OnLoaded()
        {
            _programListUnloaded = false;
            base.OnLoaded();
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] MonitorHomeProgramVM.OnLoaded vmHash={GetHashCode()}");
            MessageCenter.Instance.Subscribe("ScreenShotSelectDevice", OnDeviceChangeAction);
            MessageCenter.Instance.Subscribe("DEVICE_PLAY_STATUS_CHANGED", OnDevicePlayStatusChangedAction);
            MessageCenter.Instance.Subscribe("DEVICE_PLAY_Count_CHANGED", OnDeviceProgramListChangedAction);
            MessageCenter.Instance.Subscribe("DEVICE_UDISK_MOUNT_STATUS_CHANGED", OnUdiskMountStatusChangedAction);
        }


        /// <summary>
        /// Bumping the revision makes any in-flight response fail IsCurrentProgramListRequest, so
        /// nothing is written to the list after unloading; the handlers removed are the same ones
        /// OnLoaded subscribed.
        /// </summary>
        public override void OnUnLoad()
        {
            _programListUnloaded = true;
            _programListRevision++;
            _pendingProgramListRefresh = false;
            _deviceProgramListDebouncer.Clear();
            base.OnUnLoad();
            NLogHelper.LogInfo(LogModuleType.UI,
                $"[PerfTiming] MonitorHomeProgramVM.OnUnLoad vmHash={GetHashCode()}");
            MessageCenter.Instance.Unsubscribe("ScreenShotSelectDevice", OnDeviceChangeAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_STATUS_CHANGED", OnDevicePlayStatusChangedAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_Count_CHANGED", OnDeviceProgramListChangedAction);
            MessageCenter.Instance.Unsubscribe("DEVICE_UDISK_MOUNT_STATUS_CHANGED", OnUdiskMountStatusChangedAction);
        }

        /// <summary>
        /// Reacts only to the selected device, and only reloads if the list holds an item with
        /// source 4, the source OnProgramClick refuses to control manually.
        /// </summary>
        private void OnUdiskMountStatusChangedAction(object? sender, MessageEventArgs e)
        {
            if (e.Data is not string sn || sn != _selectedDeviceSn)
            {
                return;
            }
            if (ProgramList.Any(x => x.DeviceProgramSource == 4))
            {
                NLogHelper.LogInfo(LogModuleType.File,
                    $"{sn} OnUdiskMountStatusChangedAction found usb plug-and-play item, refresh list vmHash={GetHashCode()}");
                InitDeviceProgramList(SelectDeviceModel);
            }
        }

        /// <summary>
        /// A message with null RemovedIdentifiers means the whole list changed and triggers a full
        /// reload; otherwise matching items are removed locally by ordinal identifier match. For
        /// example, list [a, b, c] with removed {b} becomes [a, c] and the revision moves, say from
        /// 5 to 6. That makes any load started before the removal stale, so it cannot re-add b. An
        /// emptied list reloads from the device. If a load was in flight, its result will now be
        /// discarded, so LoadType and the success flag are set here to avoid leaving the view in
        /// Loading.
        /// </summary>
        private void OnDeviceProgramListChangedAction(object? sender, MessageEventArgs e)
        {
            if (e.Data is not DeviceProgramListChangedMessage message ||
                string.IsNullOrEmpty(message.DeviceSn) ||
                message.DeviceSn != _selectedDeviceSn)
            {
                return;
            }

            if (message.RemovedIdentifiers == null)
            {
                InitDeviceProgramList(SelectDeviceModel);
                return;
            }

            var identifiersToRemove = message.RemovedIdentifiers.ToHashSet(StringComparer.Ordinal);
            var removedItems = ProgramList
                .Where(x => identifiersToRemove.Contains(x.Identifier))
                .ToList();
            foreach (var item in removedItems)
            {
                ProgramList.Remove(item);
            }

            if (removedItems.Count == 0)
            {
                return;
            }

            _programListRevision++;
            if (ProgramList.Count == 0)
            {
                InitDeviceProgramList(SelectDeviceModel);
                return;
            }

            if (_isLoading)
            {
                LoadType = LoadType.Success;
                _isUpdateDeviceProgramListSuccess = true;
            }
        }


        /// <summary>
        /// Set by OnProgramClick before sending a command; the next play status event is then not
        /// applied, because the command callbacks update StatusCode themselves. The flag is cleared
        /// at the end of the handler whatever event arrives.
        /// </summary>
        private bool _clickChangePlayStatus = false;

        /// <summary>
        /// Events for other devices or during a click are ignored. If no item matches, an ambiguous
        /// USB name is only logged, because reloading would not resolve it. A reload happens only
        /// after a refresh has succeeded, which avoids reload loops while the list is not loaded. A
        /// matched item gets a status from PlayType: 0, 1 or 3 give 1 (playing), 4 gives 2 (paused,
        /// which OnProgramClick resumes), and anything else gives 0.
        /// </summary>
        private void OnDevicePlayStatusChangedAction(object? sender, MessageEventArgs e)
        {
            if (e.Data is WSPlayEvent wsPlayEvent)
            {
                if (wsPlayEvent.Sn == SelectDeviceModel?.SN && _clickChangePlayStatus == false)
                {
                    var playListData = TryFindProgramForPlayEvent(wsPlayEvent);

                    if (playListData is null)
                    {
                        if (IsAmbiguousUsbProgramName(wsPlayEvent))
                        {
                            NLogHelper.LogWarn(LogModuleType.File,
                                $"{wsPlayEvent.Sn} OnDevicePlayStatusChangedAction ambiguous usb program " +
                                $"name={wsPlayEvent.Name}, skip InitDeviceProgramList " +
                                $"type={wsPlayEvent.Type} programListCount={ProgramList.Count}");
                        }
                        else if (_isUpdateDeviceProgramListSuccess)
                        {
                            NLogHelper.LogInfo(LogModuleType.File,
                                $"{wsPlayEvent.Sn} OnDevicePlayStatusChangedAction playListData null, " +
                                $"will InitDeviceProgramList playType={wsPlayEvent.PlayType} id={wsPlayEvent.Id} " +
                                $"programListCount={ProgramList.Count} vmHash={GetHashCode()}");
                            InitDeviceProgramList(SelectDeviceModel);
                        }
                        else
                        {
                            NLogHelper.LogInfo(LogModuleType.File,
                                $"{wsPlayEvent.Sn} OnDevicePlayStatusChangedAction playListData null, " +
                                $"skip Init (updateSuccess=false) playType={wsPlayEvent.PlayType} " +
                                $"id={wsPlayEvent.Id} identifier={wsPlayEvent.Identifier} " +
                                $"programListCount={ProgramList.Count} vmHash={GetHashCode()}");
                        }
                    }
                    else
                    {
                        int isPlayStatus = 0;
                        switch (wsPlayEvent.PlayType)
                        {
                            case 0:
                            case 1:
                            case 3:
                                {
                                    isPlayStatus = 1;
                                    break;
                                }

                            case 4:
                                {
                                    isPlayStatus = 2;
                                    break;
                                }

                            default:
                                {
                                    isPlayStatus = 0;
                                    break;
                                }
                        }

                        // Every item currently at 1 is reset first, so when the new status is 1
                        // the matched item is the only playing one; items at 2 are left as they
                        // are.
                        var playListDataList = ProgramList.Where(x => x.StatusCode == 1).ToList();
                        foreach (var item in playListDataList)
                        {
                            item.StatusCode = 0;
                        }

                        playListData.StatusCode = isPlayStatus;

                        if (wsPlayEvent.PlayType == 2)
                        {
                            NLogHelper.LogInfo(LogModuleType.File,
                                $"{wsPlayEvent.Sn} OnDevicePlayStatusChangedAction found playListData, stop => set StatusCode={isPlayStatus} uuid={playListData.Uuid} identifier={wsPlayEvent.Identifier}");
                        }

                        // The device's identifier replaces a stale local one, so later lookups and
                        // play commands use the value the device now reports.
                        if (!string.IsNullOrEmpty(wsPlayEvent.Identifier) &&
                            playListData.Identifier != wsPlayEvent.Identifier)
                        {
                            playListData.Identifier = wsPlayEvent.Identifier;
                        }
                    }
                }
            }

            if (_clickChangePlayStatus)
            {
                _clickChangePlayStatus = false;
            }
        }

        /// <summary>
        /// Matching tries the program id against Uuid, then the identifier by ordinal comparison.
        /// For Type 4 events only, it then tries a name among source-4 items, accepted only if
        /// exactly one item has that name. For example, two USB items both named "x" yield null
        /// here and true from IsAmbiguousUsbProgramName.
        /// </summary>
        private PlayListData? TryFindProgramForPlayEvent(WSPlayEvent playEvent)
        {
            if (ProgramList.FirstOrDefault(x => x.Uuid == playEvent.Id) is { } byId)
            {
                return byId;
            }

            if (!string.IsNullOrEmpty(playEvent.Identifier) &&
                ProgramList.FirstOrDefault(x => string.Equals(x.Identifier, playEvent.Identifier, StringComparison.Ordinal)) is { } byIdentifier)
            {
                return byIdentifier;
            }

            if (!string.IsNullOrEmpty(playEvent.Name) && playEvent.Type == 4)
            {
                var usbMatches = ProgramList.Where(x => x.DeviceProgramSource == 4 &&
                    string.Equals(x.Name, playEvent.Name, StringComparison.Ordinal)).ToList();
                if (usbMatches.Count == 1)
                {
                    return usbMatches[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same filter as the name step of TryFindProgramForPlayEvent, so it is true
        /// exactly when that step found more than one candidate.
        /// </summary>
        private bool IsAmbiguousUsbProgramName(WSPlayEvent playEvent)
        {
            if (string.IsNullOrEmpty(playEvent.Name) || playEvent.Type != 4)
            {
                return false;
            }

            return ProgramList.Count(x => x.DeviceProgramSource == 4 &&
                                          string.Equals(x.Name, playEvent.Name, StringComparison.Ordinal)) > 1;
        }

        /// <summary>
        /// The serial number is stored even when the device is not in DeviceList, so a later
        /// OnUpdateTreeDeviceModelList selects it once the group contains it.
        /// </summary>
        private void OnDeviceChangeAction(object? sender, MessageEventArgs e)
        {
            if (e.Data is string sn)
            {
                _selectedDeviceSn = sn;
                var target = DeviceList.FirstOrDefault(x => x.SN == _selectedDeviceSn);
                if (target is not null)
                {
                    SelectDeviceModel = target;
                }
            }
        }

        /// <summary>
        /// Single-device mode: DeviceList is rebuilt with one new item whose selection reloads
        /// through the setter. For null, the explicit InitDeviceProgramList shows the select-screen
        /// tip even when the selection was already null. When the setter also queued a reload, the
        /// second call bumps the revision, so the earlier queued request fails the revision check.
        /// </summary>
        protected override void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            base.OnUpdateDeviceModel(deviceModel);
            IsSelectedGroup = false;
            DeviceList.Clear();
            if (deviceModel != null)
            {
                _selectedDeviceSn = deviceModel.Sn;
                apc = deviceModel;
                SelectDeviceModel = new TreeDeviceItemModel(deviceModel);
                DeviceList.Add(SelectDeviceModel);
            }
            else
            {
                SelectDeviceModel = null;
                InitDeviceProgramList(SelectDeviceModel);
            }
        }

        /// <summary>
        /// Group mode: the remembered serial number is reselected if present, otherwise the first
        /// device is used when none is remembered. For example, with "B" remembered, list [A, B]
        /// selects B but list [A] selects nothing. A null selection then explicitly loads the empty
        /// state with the select-screen tip.
        /// </summary>
        public override void OnUpdateTreeDeviceModelList(List<TreeDeviceItemModel>? treeDeviceModelList)
        {
            base.OnUpdateTreeDeviceModelList(treeDeviceModelList);
            IsSelectedGroup = true;

            if (treeDeviceModelList is not null)
            {
                DeviceList = new ObservableCollection<TreeDeviceItemModel>(treeDeviceModelList);
            }
            else
            {
                DeviceList.Clear();
            }

            RaisePropertyChanged(nameof(DeviceList));

            SelectDeviceModel = !string.IsNullOrEmpty(_selectedDeviceSn)
                ? DeviceList.FirstOrDefault(x => x.SN == _selectedDeviceSn)
                : DeviceList.FirstOrDefault();

            if (SelectDeviceModel == null)
            {
                InitDeviceProgramList(null);
            }
        }

        /// <summary>
        /// Called before reloading for another device or keyword, so the previous scope's items and
        /// page number are not shown or extended while the new data loads.
        /// </summary>
        private void ResetProgramListForScopeChange()
        {
            ProgramList.Clear();
            RaisePropertyChanged(nameof(ProgramList));
            _getDeviceProgramRequest.Page = 1;
            HasMoreData = false;
            IsLoadingMore = false;
            _isUpdateDeviceProgramListSuccess = false;
            LoadType = LoadType.Loading;
        }

        /// <summary>
        /// The revision is bumped even while a load runs, so that load's response becomes stale and
        /// the pending flag replays a fresh request from the finally block. The keyword is captured
        /// now, and the debounced callback receives the device passed here together with a
        /// completion action.
        /// </summary>
        private void InitDeviceProgramList(TreeDeviceItemModel? deviceModel)
        {
            if (_programListUnloaded)
            {
                return;
            }

            var revision = ++_programListRevision;
            var keyword = _querySearchText;
            if (_isLoading)
            {
                _pendingProgramListRefresh = true;
                return;
            }

            _deviceProgramListDebouncer.Debounce(
                (device, complete) => RunDebouncedRefreshAsync(
                    () => UpdateDeviceProgramList(device, false, requestedRevision: revision, requestedKeyword: keyword),
                    complete,
                    revision),
                deviceModel);
        }

        /// <summary>
        /// Waits 300 ms before running a list refresh for the device it is given.
        /// </summary>
        private ActionDebouncer<TreeDeviceItemModel?> _deviceProgramListDebouncer = new(TimeSpan.FromMilliseconds(300));

        /// <summary>
        /// Logs failures instead of letting them escape the debounced task, and calls complete in
        /// finally under its own guard, so the debouncer is told the run ended even when the
        /// refresh or the completion throws.
        /// </summary>
        private static async Task RunDebouncedRefreshAsync(Func<Task> refresh, Action complete, long revision)
        {
            try
            {
                await refresh();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"UpdateDeviceProgramList debounced failed revision={revision}", ex);
            }
            finally
            {
                try
                {
                    complete();
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"UpdateDeviceProgramList debounced failed revision={revision}", ex);
                }
            }
        }

        /// <summary>
        /// For example, a request captured with revision 7, serial "A" and keyword "" is dropped
        /// once the view unloads, another request moves the revision to 8, the selection becomes
        /// "B" or the committed keyword becomes "news".
        /// </summary>
        private bool IsCurrentProgramListRequest(long revision, string sn, string keyword)
        {
            return !_programListUnloaded &&
                   revision == _programListRevision &&
                   sn == (SelectDeviceModel?.SN ?? string.Empty) &&
                   keyword == _querySearchText;
        }

        /// <summary>
        /// Refreshes replace the list; load-more appends the next page and, passing no revision or
        /// keyword, uses the current ones. The stale check runs both before and after the await,
        /// since selection, keyword or revision can change while the fetch is pending. Early
        /// returns inside the try still reach the finally block, which clears _isLoading and
        /// replays a pending refresh.
        /// </summary>
        async Task UpdateDeviceProgramList(TreeDeviceItemModel? treeDeviceModel, bool isLoadMore,
            long? requestedRevision = null, string? requestedKeyword = null)
        {
            var revision = requestedRevision ?? _programListRevision;
            var keyword = requestedKeyword ?? _querySearchText;
            var sn = treeDeviceModel?.SN ?? string.Empty;
            if (!IsCurrentProgramListRequest(revision, sn, keyword))
            {
                return;
            }
            // Only a refresh is remembered for later; a load-more asked for during a load is
            // dropped, and the user can trigger it again.
            if (_isLoading)
            {
                if (!isLoadMore)
                {
                    _pendingProgramListRefresh = true;
                }
                return;
            }

            NLogHelper.LogInfo($"开始UpdateDeviceProgramList sn={sn} revision={revision} append={isLoadMore}");
            _isLoading = true;
            try
            {
                if (treeDeviceModel == null)
                {
                    ProgramList.Clear();
                    NoDataTips = ResourceDictionaryManager.GetResource("BatchPublish_PleaseSelectScreen")!;
                    HasMoreData = false;
                    LoadType = LoadType.Success;
                    RaisePropertyChanged(nameof(ProgramList));
                    return;
                }

                if (!isLoadMore)
                {
                    LoadType = LoadType.Loading;
                    _isUpdateDeviceProgramListSuccess = false;
                    IsLoadingMore = false;
                }
                else
                {
                    IsLoadingMore = true;
                }

                // For a device that is not online the list is emptied and the tip shows offline or
                // logged out; LoadType is written through its field and raised explicitly.
                if (treeDeviceModel.Status != DeviceStatus.Online)
                {
                    ProgramList.Clear();
                    if (treeDeviceModel.Status == DeviceStatus.Offline)
                    {
                        //离线
                        NoDataTips = ResourceDictionaryManager.GetResource("ScreenShotText_Offline")!; //设备离线
                    }
                    else
                    {
                        //未登录
                        NoDataTips = ResourceDictionaryManager.GetResource("ScreenShotText_LogOut")!; //设备未登录
                    }

                    HasMoreData = false;
                    _loadType = LoadType.Success;
                    RaisePropertyChanged(nameof(ProgramList));
                    RaisePropertyChanged(nameof(LoadType));
                    return;
                }

                NoDataTips = ResourceDictionaryManager.GetResource("Program_NoneText")!;
                // A refresh asks for page 1; a load-more asks for the stored page plus one, for
                // example page 4 after page 3. SourceList is copied so the new request does not
                // share the template's list.
                var request = new GetDeviceProgramRequest
                {
                    Page = !isLoadMore ? 1 : (_getDeviceProgramRequest.Page ?? 1) + 1,
                    PageSize = _getDeviceProgramRequest.PageSize,
                    SourceList = _getDeviceProgramRequest.SourceList?.ToList(),
                    SortType = _getDeviceProgramRequest.SortType,
                    SortOrder = _getDeviceProgramRequest.SortOrder,
                    ProgramType = _getDeviceProgramRequest.ProgramType,
                    CompleteKeyword = keyword,
                    IsCompleteInfo = _getDeviceProgramRequest.IsCompleteInfo
                };

                var result = await FetchDeviceProgram(treeDeviceModel, request);

                if (!IsCurrentProgramListRequest(revision, sn, keyword))
                {
                    NLogHelper.LogInfo($"UpdateDeviceProgramList discarded stale response sn={sn} revision={revision}");
                    return;
                }

                // A refresh with no data is shown as an error. A load-more with no data keeps the
                // items, leaves Page and HasMoreData as they were so the same page can be retried,
                // and still ends in Success.
                if (!isLoadMore && result == null) //刷新时无数据
                {
                    LoadType = LoadType.Error;
                }
                else
                {
                    if (result != null)
                    {
                        _lastSearchText = keyword;
                        _getDeviceProgramRequest.Page = request.Page;
                        // A full page suggests more may follow: with PageSize 20 (the default when
                        // unset), 20 items set true and 13 set false. A last page that is exactly
                        // full costs one further fetch, which then returns fewer items.
                        HasMoreData = (result.programInfos?.Count ?? 0) >= (request.PageSize ?? 20);
                        // Null entries and playlist-type entries are left out. The duration is
                        // divided by 1000 before formatting. A missing or non-positive duration,
                        // or one that formats as "00:00", is shown as "---".
                        var temp = (result.programInfos ?? []).Where(x =>
                                x is not null && x.programType != DeviceProgramType.PlayList)
                            .Select(x =>
                            {
                                var playListDatat = new PlayListData()
                                {
                                    Uuid = x.id ?? "",
                                    Identifier = x.identifier ?? "",
                                    Duration = x.programBaseInfo is not null && x.programBaseInfo.duration > 0
                                        ? FormatSeconds.FormatSecondsConvert(x.programBaseInfo!.duration / 1000) ==
                                          "00:00"
                                            ? "---"
                                            : FormatSeconds.FormatSecondsConvert(x.programBaseInfo.duration / 1000)
                                        : "---",
                                    ProgramType = treeDeviceModel.DeviceModel.IsJtDevice()
                                        ? ProgramType.Line
                                        : ProgramType.Srceen,
                                    Name = x.name ?? "",
                                    StatusCode = x.statusCode,
                                    DeviceProgramSource = x.source,
                                    IsSchedule = x.programType == DeviceProgramType.Schedule,
                                    Thumbpath = x.thumbnailUrl ?? ""
                                };
                                return playListDatat;
                            }).ToList();

                        if (!isLoadMore)
                        {
                            ProgramList.Clear();
                        }

                        ProgramList.AddRange(temp);
                    }

                    RaisePropertyChanged(nameof(ProgramList));
                    LoadType = LoadType.Success;
                    if (!_isUpdateDeviceProgramListSuccess)
                    {
                        _isUpdateDeviceProgramListSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"UpdateDeviceProgramList failed sn={sn} revision={revision} append={isLoadMore}", ex);
                // Only a failing refresh that is still current marks the view as Error; a failing
                // load-more keeps the items already shown.
                if (IsCurrentProgramListRequest(revision, sn, keyword) && !isLoadMore)
                {
                    LoadType = LoadType.Error;
                }
            }
            finally
            {
                _isLoading = false;
                if (isLoadMore)
                {
                    IsLoadingMore = false;
                }
                NLogHelper.LogInfo($"结束UpdateDeviceProgramList sn={sn} revision={revision}");
                // The replay uses the selection at this moment, not the device of the finished
                // request, and is skipped after unload.
                if (_pendingProgramListRefresh && !_programListUnloaded)
                {
                    _pendingProgramListRefresh = false;
                    InitDeviceProgramList(SelectDeviceModel);
                }
            }
        }

        /// <summary>
        /// Turns the callback-based service call into a Task. The device is set on the shared
        /// service instance before each request. A failed call and a response without programInfos
        /// both resolve to null, which the caller treats as no data.
        /// </summary>
        protected virtual Task<DevicePlayListData?> FetchDeviceProgram(TreeDeviceItemModel treeDeviceModel,
            GetDeviceProgramRequest request)
        {
            var tcs = new TaskCompletionSource<DevicePlayListData?>();
            NormalSingleton<Brireria.Bll.Program.DeviceProgramService>.Instance.SetDeviceModel(treeDeviceModel.DeviceModel);
            NormalSingleton<Brireria.Bll.Program.DeviceProgramService>.Instance.GetDeviceProgramList(
                (result) =>
                {
                    if (result.IsSuccess && result.Data?.programInfos is not null)
                    {
                        tcs.SetResult(result.Data);
                        return;
                    }

                    tcs.SetResult(null);
                },
                GetDeviceProgramRequest.ToDictionary(request));
            return tcs.Task;
        }

        /// <summary>
        /// Items with source 4 cannot be played or paused by hand; a reminder matching their
        /// current status is shown instead. Otherwise status 1 pauses, 2 resumes and anything else
        /// starts playback, with the click flag set first so the echoing play event is not applied.
        /// </summary>
        public void OnProgramClick(PlayListData playListData)
        {
            if (playListData.DeviceProgramSource == 4)
            {
                var tip = playListData.StatusCode == 1
                    ? ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_pause")!
                    : ResourceDictionaryManager.GetResource("Program_usb_plugplay_no_manual_play")!;
                ResultBox.Instance.ShowResult(tip, ResultType.Remind);
                return;
            }

            _clickChangePlayStatus = true;
            if (playListData.StatusCode == 1)
            {
                PauseProgram(playListData);
            }
            else if (playListData.StatusCode == 2)
            {
                ResumeProgram(playListData);
            }
            else
            {
                //直接播
                PlayProgram(playListData);
            }
        }

        /// <summary>
        /// The shared PlayControlService is pointed at the selected device before starting. On
        /// success the item with the same identifier becomes 1 and all others become 0, paused ones
        /// included; a failure only shows an error.
        /// </summary>
        private void PlayProgram(PlayListData playListData)
        {
            if (SelectDeviceModel is null)
            {
                NLogHelper.LogInfo("PlayProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail")!,
                    ResultType.Error);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            PlayControlService.Instance.StartPlay((result) =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.StartPlay,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                {
                    foreach (var item in ProgramList)
                    {
                        item.StatusCode = item.Identifier == playListData.Identifier ? 1 : 0;
                    }
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail")!,
                        ResultType.Error);
                }
            }, playListData.Identifier);
        }

        /// <summary>
        /// On success only this item is set to playing; the statuses of the other items are left
        /// unchanged.
        /// </summary>
        private void ResumeProgram(PlayListData playListData)
        {
            if (SelectDeviceModel is null)
            {
                NLogHelper.LogInfo("resumeProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail")!,
                    ResultType.Error);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            PlayControlService.Instance.ResumePlay((result) =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.ResumePlay,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                {
                    playListData.StatusCode = 1;
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_play_fail")!,
                        ResultType.Error);
                }
            }, playListData.Identifier);
        }

        /// <summary>
        /// On success the item becomes 2, which a later click resumes rather than restarting.
        /// </summary>
        private void PauseProgram(PlayListData playListData)
        {
            if (SelectDeviceModel is null)
            {
                NLogHelper.LogInfo("PauseProgram " + playListData.Name + " 节目未找到设备");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_pause_fail")!,
                    ResultType.Error);
                return;
            }

            PlayControlService.Instance.SetDeviceModel(SelectDeviceModel.DeviceModel);
            PlayControlService.Instance.PausePlay((result) =>
            {
                MonitorControlTrackingUtil.TrackDeviceAction(TerminalControlOperationType.PausePlay,
                    SelectDeviceModel?.DeviceModel, result.IsSuccess, playListData.Identifier,
                    result.OriginalMessage ?? string.Empty);
                if (result.IsSuccess)
                {
                    playListData.StatusCode = 2;
                }
                else
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_pause_fail")!,
                        ResultType.Error);
                }
            }, playListData.Identifier);
        }


        /// <summary>
        /// A search is skipped when its text equals the keyword of the last applied response and a
        /// refresh has succeeded. A changed keyword is committed and the list is reset to page 1
        /// before reloading. For example, after "a" has loaded, searching "b" resets and loads "b",
        /// and searching "b" again afterwards does nothing. Unchanged text after a failed load
        /// reloads without a reset.
        /// </summary>
        public void OnSearchAction()
        {
            if (SearchText == _lastSearchText && _isUpdateDeviceProgramListSuccess)
            {
                NLogHelper.LogInfo("OnSearchAction search text is not change");
                return;
            }

            if (_querySearchText != SearchText)
            {
                _querySearchText = SearchText;
                ResetProgramListForScopeChange();
            }
            InitDeviceProgramList(SelectDeviceModel);
        }

        /// <summary>
        /// Runs directly rather than through the debouncer, and its task is not awaited;
        /// UpdateDeviceProgramList catches and logs its own exceptions.
        /// </summary>
        public void LoadMoreItems()
        {
            if (!HasMoreData || _isLoading)
            {
                NLogHelper.LogInfo($"LoadMoreItems skipped: HasMoreData={HasMoreData}, IsLoading={_isLoading}");
                return;
            }

            UpdateDeviceProgramList(SelectDeviceModel, true);
        }
    }
}
