/*
 * Loads schedule records from ScheduleListService and wraps each one as a ScheduleModel. Each
 * model is tagged by whether its width and height match the selected device, and the models are
 * shown through three tabs (all, current resolution, other resolution) plus a keyword filter.
 * _allScheduleModel is the master list; FilterSchedules splits it into the two tab lists, and
 * SelectionChangedT copies the active tab into the bound ScheduleLists, so all of these share the
 * same model objects. Device tree selection either reloads from the database, re-tags the cached
 * models, or only restores the schedule remembered for that device. Right-click actions, import,
 * export, USB play, delete, add and publish run from here, with long work on background threads
 * and a modal progress window.
 */
using Config; 
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using brireria.Core.Device.Model.Device;
using Microsoft.Practices.Composite.Presentation.Commands;
using Microsoft.WindowsAPICodePack.Dialogs;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Models;
using Brireria.Base.Threading;
using Base.MessageCenter;
using Brireria.Core.TaskCenter;
using BLL.Program;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Schedule;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Overspec;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.Helper;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Schedule.Helper;
using Brireria.UI.Schedule.Models;

namespace Brireria.UI.Schedule.ViewModel.LeftProgramList;

/// <summary>
/// Code that changes the lists from background work (the resolution patch and its requeue) first
/// goes back through TaskAsyncHelper.ToUiDispatcher, because the plain List and Dictionary fields
/// have no locking.
/// </summary>
public class LocalScheduleListUCViewModel : UiDeviceSelectedViewModel
{
    /// <summary>
    /// Shared-preference key for the last folder picked in an import or export dialog.
    /// GetLastExportPath reads it and SaveLastExportPath writes it, so import, batch export and
    /// single export all open in the same folder.
    /// </summary>
    public const string ConfigKey_LastProgramExportPath = "LastProgramExportPath";
    /// <summary>
    /// While true, selection changes made by code are not remembered for the device and emit no
    /// Edit tracking event. Every place that sets it resets it in a finally block, so an exception
    /// in a setter cannot leave it stuck on.
    /// </summary>
    private bool _suppressScheduleEditTracking;
    /// <summary>
    /// Tab flags. Together with _isAll they are kept mutually exclusive by the setters. When all
    /// three are false, SelectionChangedT and GetFilterSchedules fall back to the full list.
    /// </summary>
    private bool _isCurrent;
    private bool _isOther;
    private bool _isMultiSelect;
    /// <summary>
    /// Cached once, so that RemoveScheduleDataChangedHook can compare by reference with the static
    /// slot and clear it only while it still holds this instance's handler.
    /// </summary>
    private readonly Action<ScheduleData> _scheduleDataChangedHandler;
    /// <summary>
    /// Records whether this instance installed the hook. This makes EnsureScheduleDataChangedHook
    /// and RemoveScheduleDataChangedHook safe to call repeatedly across load and unload cycles.
    /// </summary>
    private bool _scheduleDataChangedHooked;
    /// <summary>
    /// Serial number of the device the list was last built or re-tagged for.
    /// ShouldSkipScheduleListReloadForCurrentDevice compares against it to avoid a database read
    /// when the same device is selected again. Null forces a reload.
    /// </summary>
    private string _lastLoadedScheduleListSn;
    /// <summary>
    /// Resolution given to schedules created while no device is selected. The schedule's uuid is
    /// queued, and PatchPendingScheduleResolution rewrites it once a device arrives.
    /// </summary>
    private const int FallbackScheduleWidth = 1920;
    private const int FallbackScheduleHeight = 1080;
    private ICommand _refreshScheduleSizeCommand;
    /// <summary>
    /// Run by OnTreeItemSelectChanged when a full reload is needed. The constructor points it at
    /// LoadScheduleListFromDB, and derived classes can replace it.
    /// </summary>
    protected Action _onTreeItemSelectChangedAction;
    /// <summary>
    /// Result handed from the import worker to its completion callback. IsEmpty means the command
    /// file listed no items. IsBatch means more than one item, with the outcome in BatchResult.
    /// SingleSuccess holds the result of a one-item import.
    /// </summary>
    private sealed class ScheduleImportJobResult
    {
        public bool IsEmpty { get; init; }
        public bool IsBatch { get; init; }
        public BatchImportExportResult? BatchResult { get; init; }
        public bool SingleSuccess { get; init; }
    }
    /// <summary>
    /// Passes false to the base view model and wires the device-selection reload, the size-change
    /// handler, publish-status messages and theme changes.
    /// </summary>
    public LocalScheduleListUCViewModel() : base(false)
    {
        _onTreeItemSelectChangedAction = LoadScheduleListFromDB;
        _scheduleDataChangedHandler = OnScheduleDataChanged;
        // Publish status messages are delivered on the UI dispatcher.
        // OnTaskCenter_TaskStatusChanged then ignores every transaction this list did not start.
        MessageCenter.Instance.Subscribe("TaskCenter_TaskStatusChanged", OnTaskCenter_TaskStatusChanged, false,
            DispatcherPriority.DataBind, MessageDispatchMode.UI);

        // Setting the bound collection to null and back raises two change notifications. The bound
        // list then regenerates its item containers with the new theme resources, while the models
        // themselves stay untouched.
        RegisterThemeChangedHandler((_, _) =>
        {
            var bs = ScheduleLists;
            ScheduleLists = null;
            ScheduleLists = bs;
        });
    }

    /// <summary>
    /// The static size-change hook is installed on every load and removed on unload, so only a view
    /// that is on screen receives ScheduleDataChanged.
    /// </summary>
    public override void OnLoaded()
    {
        base.OnLoaded();
        EnsureScheduleDataChangedHook();
    }

    /// <summary>
    /// The hook is removed before the base unload runs.
    /// </summary>
    public override void OnUnLoad()
    {
        RemoveScheduleDataChangedHook();
        base.OnUnLoad();
    }

    /// <summary>
    /// 触发器侧:窗口关闭时调用,防止订阅累积。
    /// </summary>
    public void ReleaseResources()
    {
        // Besides removing the hook, this drops every cached list and the per-device memory. The
        // next device selection then always takes the full database path, because
        // _lastLoadedScheduleListSn is null.
        RemoveScheduleDataChangedHook();
        ScheduleLists = null;
        _allScheduleModel = new List<ScheduleModel>();
        _currentScheduleModel = new List<ScheduleModel>();
        _otherScheduleModel = new List<ScheduleModel>();
        // Clearing goes through the setter. SaveSelectionForCurrentDevice and SelectionChanged
        // both return early on null, so no edit page load or tracking event follows.
        SelectedSchedule = null;
        _deviceModel = null;
        _lastLoadedScheduleListSn = null;
        _selectedScheduleUuidByDeviceSn.Clear();
    }

    /// <summary>
    /// 登录模式双击进入时,保存季前设备选中的排期 uuid。
    /// </summary>
    public void SaveSelectionForCurrentDevice()
    {
        // Nothing is remembered without a device serial number or a selection. Otherwise the uuid
        // overwrites any earlier entry for that serial number, so only the latest pick per device
        // is kept.
        var sn = _deviceModel?.Sn;
        if (string.IsNullOrEmpty(sn) || SelectedSchedule == null)
            return;
        _selectedScheduleUuidByDeviceSn[sn] = SelectedSchedule.Uuid;
    }

    private void PersistSelectionForCurrentDevice()
    {
        // Selections made by code (restore, auto-select of the first item, selecting a copy) must
        // not overwrite the schedule the user last picked for this device.
        if (_suppressScheduleEditTracking)
            return;
        SaveSelectionForCurrentDevice();
    }

    /// <summary>
    /// Returns null for an empty serial number or a device with nothing remembered. Callers treat
    /// null as "select the first item".
    /// </summary>
    private string GetRememberedSelectionUuid(string sn)
    {
        if (string.IsNullOrEmpty(sn))
            return null;
        return _selectedScheduleUuidByDeviceSn.TryGetValue(sn, out var uuid) ? uuid : null;
    }

    private void TryRestoreSelectionForCurrentDevice()
    {
        // The restore only happens when a uuid is remembered for the device, the master list is
        // loaded, the uuid still exists and it is not already selected.
        var uuid = GetRememberedSelectionUuid(_deviceModel?.Sn);
        if (string.IsNullOrEmpty(uuid) || _allScheduleModel.Count == 0)
            return;

        // The search uses the master list rather than the visible tab, so the restored model can
        // belong to a tab that is not currently shown.
        var model = _allScheduleModel.FirstOrDefault(x => x.Uuid == uuid);
        if (model == null)
            return;

        if (SelectedSchedule?.Uuid == uuid)
            return;

        // Under the suppress flag the setter skips remembering and tracking, but it still calls
        // SelectionChanged, which marks IsSelected and loads the edit page.
        _suppressScheduleEditTracking = true;
        try
        {
            SelectedSchedule = model;
        }
        finally
        {
            _suppressScheduleEditTracking = false;
        }
    }

    /// <summary>
    /// 按当前选中的排期加载一次编辑页,以保持页面同步。该方法不写入 TrackingPoint 统计。
    /// </summary>
    public void EnsureEditPageForCurrentSelection()
    {
        // The record is fetched fresh from the service on each call. If it has been deleted,
        // LoadEditPageAction receives null.
        if (SelectedSchedule == null)
            return;
        LoadEditPageAction?.Invoke(
            NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
    }

    private bool ShouldSkipScheduleListReloadForCurrentDevice()
    {
        // A skip needs three things: a non-empty serial number, an ordinal match with the last
        // loaded one, and a non-empty bound list. Example: after the list was built for device "A"
        // with three items, selecting "A" again skips the reload. An empty list always reloads.
        var sn = _deviceModel?.Sn;
        if (string.IsNullOrEmpty(sn) ||
            !string.Equals(sn, _lastLoadedScheduleListSn, StringComparison.Ordinal))
            return false;

        if (ScheduleLists == null || ScheduleLists.Count == 0)
            return false;

        NLogHelper.LogInfo(LogModuleType.PerformanceMonitor,
            $"[PerfTiming] LocalScheduleList skip LoadScheduleListFromDB sn={sn} reason=alreadyLoadedForDevice");
        return true;
    }

    /// <summary>
    /// 轻量路径:按当前设备分辨率重新给所有 ScheduleModel 打标 + 重新分拣 Filter。
    /// </summary>
    public void RefreshResolutionForCurrentDevice()
    {
        // Does nothing without a device or before any schedules are loaded. In that case
        // OnTreeItemSelectChanged falls through to a full reload instead.
        if (_deviceModel == null || _allScheduleModel.Count == 0)
            return;

        foreach (var m in _allScheduleModel)
        {
            // Widths and heights are compared after an int cast. Example: a 1920x1080 schedule on
            // a 1920x1200 device gets IsOther true and moves to the "other" tab.
            m.IsOther = (int)m.Width != _deviceModel.Width || (int)m.Height != _deviceModel.Height;
        }

        // The tab lists are snapshots, so they are rebuilt before SelectionChangedT copies the
        // active one into ScheduleLists and reapplies the search text.
        FilterSchedules();
        SelectionChangedT();
        // Marking the list as loaded for this device lets a later reselection of the same device
        // take the skip path.
        _lastLoadedScheduleListSn = _deviceModel.Sn;
        // The schedule remembered for the newly selected device replaces whatever was selected on
        // the previous device, if it exists in the list.
        TryRestoreSelectionForCurrentDevice();
        NLogHelper.LogInfo(LogModuleType.PerformanceMonitor,
            $"[PerfTiming] LocalScheduleList RefreshResolutionForCurrentDevice sn={_deviceModel.Sn}");
    }

    private void EnsureScheduleDataChangedHook()
    {
        if (_scheduleDataChangedHooked)
            return;
        // The slot is a single static delegate, so assignment replaces any handler another
        // instance installed instead of adding to it.
        ScheduleConst.ScheduleDataChanged = _scheduleDataChangedHandler;
        _scheduleDataChangedHooked = true;
    }

    private void RemoveScheduleDataChangedHook()
    {
        if (!_scheduleDataChangedHooked)
            return;
        // Clearing only happens while the slot still points to this instance's handler, so a
        // handler installed later by another instance survives.
        if (ScheduleConst.ScheduleDataChanged == _scheduleDataChangedHandler)
            ScheduleConst.ScheduleDataChanged = null;
        _scheduleDataChangedHooked = false;
    }

    private void OnScheduleDataChanged(ScheduleData s)
    {
        // Only the Size of an item in the bound list is updated. The bound list shares objects
        // with the master list, but an item in a tab that is not shown is not found here.
        var m = ScheduleLists?.FirstOrDefault(r => r.Uuid == s.Uuid);
        if (m == null) return;
        m.Size = s.FileSize;
    }

    public ICommand RefreshScheduleSizeCommand
    {
        get
        {
            // Created once on first access. It is always executable, and the parameter is the uuid
            // of the schedule whose size is requested.
            return _refreshScheduleSizeCommand ?? (_refreshScheduleSizeCommand = new DelegateCommand<object>(OnRefreshScheduleSize, arg => true));
        }
    }

    private void OnRefreshScheduleSize(object param)
    {
        // Non-string or empty parameters are ignored.
        if (param is not string scheduleUuid || string.IsNullOrEmpty(scheduleUuid))
            return;
        // 并发保护:同一 uuid 已有计算在跑时丢弃本次
        if (!_refreshScheduleSizeInFlight.TryAdd(scheduleUuid, true))
            return;
        // The total file size is computed on a background thread. The callback receives the long
        // result and writes it back to the matching item.
        Brireria.Base.Utils.Helper.TaskAsyncHelper.RunWithParam<long, string>(uuid =>
        {
            try
            {
                return NormalSingleton<ScheduleListService>.Instance.GetScheduleTotalFileSize(uuid);
            }
            finally
            {
                // The in-flight mark is removed in finally, so a computation that throws still
                // allows a later request for the same uuid to run.
                _refreshScheduleSizeInFlight.TryRemove(uuid, out _);
            }
        }, scheduleUuid, size =>
        {
            // The item is looked up again by uuid, because the bound list may have been rebuilt or
            // filtered while the size was being computed.
            var m = ScheduleLists?.FirstOrDefault(r => r.Uuid == scheduleUuid);
            if (m != null)
                m.Size = size;
        });
    }

    /// <summary>
    /// Read-only access to the selected device for derived classes. It is null until a device tree
    /// item has been selected.
    /// </summary>
    protected DeviceModel DeviceModel => _deviceModel;

    private DeviceModel _deviceModel;

    private ObservableCollection<ScheduleModel> _scheduleLists;

    /// <summary>
    /// Replaced as a whole when the tab changes or the list reloads. Rename, copy, add and delete
    /// instead insert into or remove from the existing collection.
    /// </summary>
    public ObservableCollection<ScheduleModel> ScheduleLists
    {
        get { return _scheduleLists; }
        set
        {
            SetProperty(ref _scheduleLists, value);
        }
    }

    public bool IsAll
    {
        get => _isAll;
        set
        {
            // b records whether IsAll itself changed. Turning IsAll on also clears the other two
            // flags through their fields, so their change notifications are raised by hand.
            var b = SetProperty(ref _isAll, value);
            if (value)
            {
                if (_isCurrent)
                {
                    _isCurrent = false;
                    RaisePropertyChanged(nameof(IsCurrent));
                }
                if (_isOther)
                {
                    _isOther = false;
                    RaisePropertyChanged(nameof(IsOther));
                }
            }

            // The list is rebuilt only when IsAll actually changed. Example:
            // LoadScheduleListFromDB sets IsAll = true while already on All, so no rebuild happens
            // and the freshly loaded collection stays bound.
            if (b)
            {
                SelectionChangedT();
            }

        }
    }

    private ScheduleModel _selectedSchedule;

    public ScheduleModel SelectedSchedule
    {
        get { return _selectedSchedule; }
        set
        {
            // An unchanged value returns before anything else, so assigning the current selection
            // again neither reloads the edit page nor emits tracking.
            if (!SetProperty(ref _selectedSchedule, value))
                return;

            // The uuid is remembered before SelectionChanged loads the edit page. Both are skipped
            // or limited only by the suppress flag and by null.
            PersistSelectionForCurrentDevice();
            SelectionChanged();
        }
    }

    public void SelectionChanged()
    {
        // Public so the owner can force the selected item to be re-marked and its edit page
        // reloaded without changing the selection.
        if (SelectedSchedule == null)
            return;

        // This makes the new selection exclusive, clearing IsSelected on every other item in both
        // the bound and the master list.
        SelectedScheduleModel(SelectedSchedule);
        LoadEditPageAction?.Invoke(
            NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
        // The Edit event is recorded only for user-driven selections. Any assignment wrapped in
        // the suppress flag skips it.
        if (!_suppressScheduleEditTracking)
            TrackScheduleOperation(SuperProgramOperationType.Edit, SelectedSchedule.Name, true);
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            // Both turning the tab on and turning it off rebuild the list. When it is turned off
            // and no other flag is set, the full list is shown.
            if (!SetProperty(ref _isCurrent, value))
                return;
            // Turning this tab on switches the other two off. SetProperty reports whether each one
            // actually changed.
            if (value)
            {
                if (SetProperty(ref _isAll, false))
                {
                    RaisePropertyChanged(nameof(IsAll));
                }

                if (SetProperty(ref _isOther, false))
                {
                    RaisePropertyChanged(nameof(IsOther));
                }
            }

            // Runs on every real change of IsCurrent. IsOther follows the same rules.
            SelectionChangedT();
        }
    }

    public bool IsOther
    {
        get => _isOther;
        set
        {
            if (!SetProperty(ref _isOther, value))
                return;
            if (value)
            {
                if (SetProperty(ref _isAll, false))
                {
                    RaisePropertyChanged(nameof(IsAll));
                }

                if (SetProperty(ref _isCurrent, false))
                {
                    RaisePropertyChanged(nameof(IsCurrent));
                }
            }

            SelectionChangedT();
        }
    }

    private void SelectionChangedT()
    {
        // Priority is IsCurrent, then IsOther, then the full list. This is the same order
        // GetFilterSchedules uses.
        if (IsCurrent)
        {
            // A new collection is built around the same ScheduleModel objects. IsSelected,
            // Visibility and Size changes therefore show in every list that holds the item.
            var models = new ObservableCollection<ScheduleModel>();
            foreach (var model in _currentScheduleModel)
            {
                var m = model;
                models.Add(m);
            }

            ScheduleLists = models;
        }
        else if (IsOther)
        {
            var models = new ObservableCollection<ScheduleModel>();
            foreach (var model in _otherScheduleModel)
            {
                var m = model;
                models.Add(m);
            }

            ScheduleLists = models;
        }
        else
        {
            var models = new ObservableCollection<ScheduleModel>();
            foreach (var model in _allScheduleModel)
            {
                var m = model;
                models.Add(m);
            }

            ScheduleLists = models;
        }

        // The current keyword is reapplied to the newly bound items. This may also reselect the
        // first selected master item or auto-select the first row.
        SearchTextChanged(SearchText);
    }

    /// <summary>
    /// The list starts on the All tab.
    /// </summary>
    private bool _isAll = true;

    #region IsMulltSelect

    public bool IsMultiSelect
    {
        get { return _isMultiSelect; }
        set
        {
            _isMultiSelect = value;
            // The change notification is raised even when the value is unchanged.
            RaisePropertyChanged();
        }
    }

    public void CheckIsMultiSelect()
    {
        // Counts selected items in the bound list only. A null list gives a lifted null >= 2,
        // which is false. Example: two ticked rows give true, one gives false.
        IsMultiSelect = ScheduleLists?.Count(r => r.IsSelected == true) >= 2;
    }

    #endregion IsMulltSelect

    #region 私有变量

    /// <summary>
    /// Master list of every loaded schedule. The two tab lists below are filtered snapshots of it,
    /// and FilterSchedules must run after any insert, removal or IsOther change so the tabs stay in
    /// step.
    /// </summary>
    protected List<ScheduleModel> _allScheduleModel = new List<ScheduleModel>();
    protected List<ScheduleModel> _currentScheduleModel = new List<ScheduleModel>();
    protected List<ScheduleModel> _otherScheduleModel = new List<ScheduleModel>();

    /// <summary>登录模式(季前)下,按设备 SN 持久化上次选中的排期 uuid</summary>
    private readonly Dictionary<string, string> _selectedScheduleUuidByDeviceSn = new(StringComparer.Ordinal);
    /// <summary>本机新建排期等场景,当时设备未知的 uuid 列表,等设备到达后补写分辨率</summary>
    private readonly List<string> _pendingDevicePatchScheduleUuids = new List<string>();

    /// <summary>
    /// 刷新排期详情总体积:并发防抖。uuid 为 key 的 "计算中"标记,用于防止鼠标悬浮时多次触发并发产生多次计算。
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _refreshScheduleSizeInFlight = new ConcurrentDictionary<string, bool>();

    /// <summary>
    /// Turned off for one second after each add click by AddScheduleData.
    /// </summary>
    private bool _addButtonIsEnable = true;

    #endregion  私有变量

    /// <summary>
    /// 过滤排期
    /// </summary>
    private void FilterSchedules()
    {
        // Items with IsOther false go to the current-resolution tab and items with IsOther true go
        // to the other tab. Both lists are new List instances, so earlier references to the old
        // ones stop tracking changes.
        _currentScheduleModel = _allScheduleModel.Where(x => x.IsOther == false).ToList();
        _otherScheduleModel = _allScheduleModel.Where(x => x.IsOther == true).ToList();
    }


    private List<ScheduleModel> GetFilterSchedules()
    {
        // Returns the live tab list itself rather than a copy. Search and silent clear set
        // Visibility on exactly these items.
        if (IsCurrent)
            return _currentScheduleModel;

        else if (IsOther)
            return _otherScheduleModel;
        else
            return _allScheduleModel;
    }


    public void SelectedScheduleModel(ScheduleModel scheduleModel)
    {
        // A null argument leaves all flags untouched. Otherwise only the matching uuid stays
        // selected, which also ends any multi-selection.
        if (scheduleModel != null)
        {
            if (ScheduleLists != null)
            {
                foreach (var programModel in ScheduleLists)
                {
                    programModel.IsSelected = programModel.Uuid == scheduleModel.Uuid;
                }
            }

           
            // The master list is updated as well, so items that are not in the current tab are
            // deselected too.
            foreach (var programModel in _allScheduleModel)
            {
                programModel.IsSelected = programModel.Uuid == scheduleModel.Uuid;
            }
        }
    }

    protected void LoadScheduleListFromDB()
    {
        // Reads every schedule the service holds. The list is rebuilt from this data rather than
        // patched.
        var scheduleDatas = NormalSingleton<ScheduleListService>.Instance.GetScheduleDatas();
        // The uuid to reselect is captured before the list is replaced. The current selection
        // wins, and otherwise the uuid remembered for this device is used.
        var selectedUuid = SelectedSchedule?.Uuid ?? GetRememberedSelectionUuid(_deviceModel?.Sn);

        // Without a selected device, ScheduleModelsByDB returns an empty collection, so nothing is
        // listed until a device is known.
        ScheduleLists = ScheduleModelsByDB(scheduleDatas);

        // The master list is a new List over the same models as the bound collection.
        _allScheduleModel = new List<ScheduleModel>(_scheduleLists);
        FilterSchedules();
        _lastLoadedScheduleListSn = _deviceModel?.Sn;

        // Writing the field skips the filtering pass the SearchText setter would run. Only the
        // change notification is raised, so the search box clears.
        _searchText = ""; //重置点击节目左侧按钮关键字
        RaisePropertyChanged(nameof(SearchText));
        // Switches to the All tab. The list is rebuilt only if a different tab was active.
        IsAll = true;
        // Example: with items [A, B] and a captured uuid of B, B is selected. With no uuid, A is
        // selected. With a uuid that no longer exists, the selection becomes null.
        RefreshInterfaceDisplay(true, selectedUuid);
    }
    protected override void OnTreeItemSelectChanged(TreeItemModel model)
    {
        // Only device items matter. Selecting any other kind of tree item changes nothing here.
        if (model is not TreeDeviceItemModel treeDeviceItemModel)
            return;
        var oldSn = _deviceModel?.Sn;
        var newSn = treeDeviceItemModel.DeviceModel?.Sn;
        // A device change is counted only when both the old and the new serial numbers are known
        // and differ. The very first selection, with no previous device, is not a change and leads
        // to the full reload below.
        var deviceChanged = !string.IsNullOrEmpty(oldSn) && !string.IsNullOrEmpty(newSn) && !string.Equals(oldSn, newSn, StringComparison.Ordinal);

        // The schedule chosen on the outgoing device is recorded before _deviceModel is replaced,
        // so switching back can restore it.
        SaveSelectionForDevice(oldSn);
        _deviceModel = treeDeviceItemModel.DeviceModel;
        // Runs after the new device is set, so schedules created without a device receive its
        // resolution.
        PatchPendingScheduleResolution();

        // Same device and already loaded: only the remembered selection and the edit page are
        // refreshed, with no database read.
        if (!deviceChanged && ShouldSkipScheduleListReloadForCurrentDevice())
        {
            TryRestoreSelectionForCurrentDevice();
            EnsureEditPageForCurrentSelection();
            return;
        }

        // Switching between devices with data already loaded only re-tags the cached models by
        // resolution instead of reading the database again.
        if (deviceChanged && _allScheduleModel.Count > 0)
        {
            RefreshResolutionForCurrentDevice();
            EnsureEditPageForCurrentSelection();
            return;
        }

        // Every other case, for example the first device or an empty list, runs the full reload.
        _onTreeItemSelectChangedAction?.Invoke();
    }

    /// <summary>
    /// 设备就绪后,把 _pendingDevicePatchScheduleUuids 中的排期补写为设备分辨率:
    /// 1) VM 侧先改 _allScheduleModel 中对应 Model 的 Width/Height/IsOther 并刷新显示;
    /// 2) 后台线程写 DB,成功后回到 UI 线程按当前设备重新判定 IsOther,失败则重新入队。
    /// </summary>
    private void PatchPendingScheduleResolution()
    {
        // Runs only with a device and a non-empty queue. Otherwise the queue waits for the next
        // device selection.
        if (_deviceModel == null || _pendingDevicePatchScheduleUuids.Count == 0)
            return;

        // The queue is copied and emptied first. Failures requeued by the background loop
        // therefore form a new batch for the next call and do not disturb this one.
        var pendingUuids = _pendingDevicePatchScheduleUuids.ToList();
        _pendingDevicePatchScheduleUuids.Clear();

        // The resolution is captured on the UI thread, so every database write in this batch uses
        // the device selected at patch time, even if the user switches device meanwhile.
        var deviceWidth = _deviceModel.Width;
        var deviceHeight = _deviceModel.Height;

        NLogHelper.LogWarn(LogModuleType.PerformanceMonitor,
            $"[PJLZ2-467349] 设备就绪补写兜底分辨率 count={pendingUuids.Count} {deviceWidth}*{deviceHeight}(DB写移后台)");

        // 1) VM 侧:改 _allScheduleModel 里对应 Model 的 Width/Height/IsOther + 重新过滤/选中
        foreach (var uuid in pendingUuids)
        {
            var m = _allScheduleModel.FirstOrDefault(x => x.Uuid == uuid);
            if (m == null)
                continue;
            // The models are updated before the database write succeeds. A schedule patched to the
            // device's own resolution is in the current tab by definition.
            m.Width = deviceWidth;
            m.Height = deviceHeight;
            m.IsOther = false;
        }
        // Only the tab lists are refiltered. The bound ScheduleLists is not rebuilt here, so a
        // changed IsOther shows in the tabs the next time SelectionChangedT runs.
        FilterSchedules();
        // A null uuid makes RefreshInterfaceDisplay select the first bound item.
        RefreshInterfaceDisplay(true, null);

        // 2) 后台:做 DB 写
        _ = Task.Run(() =>
        {
            foreach (var uuid in pendingUuids)
            {
                bool ok;
                try
                {
                    var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(uuid);
                    // A record that no longer exists is skipped and not requeued.
                    if (scheduleData == null)
                        continue;
                    scheduleData.Width = deviceWidth;
                    scheduleData.Height = deviceHeight;
                    ok = NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(scheduleData);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.PerformanceMonitor,
                        $"[PJLZ2-467349] 后台补写分辨率DB异常 schedule={uuid}", ex);
                    // Both an exception and a false result put the uuid back in the queue for the
                    // next device selection.
                    RequeueFailedPatchOnUi(uuid);
                    continue;
                }

                if (!ok)
                {
                    NLogHelper.LogError(LogModuleType.PerformanceMonitor,
                        $"[PJLZ2-467349] 后台补写分辨率DB失败(返回false) schedule={uuid}");
                    RequeueFailedPatchOnUi(uuid);
                }
                else
                {
                    // 3) DB 写成功后回到 UI 线程,按当前设备重新判定 IsOther
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        // The callback may run after the device was cleared or the schedule
                        // removed. In either case nothing is touched.
                        if (_deviceModel == null)
                            return;
                        var model = _allScheduleModel.FirstOrDefault(x => x.Uuid == uuid);
                        if (model == null)
                            return;
                        // IsOther is judged against the device selected now. Example: the batch
                        // wrote 1920x1080, but the user has meanwhile picked a 3840x2160 device,
                        // so isOther is true and the item moves to the other tab.
                        var isOther = deviceWidth != _deviceModel.Width || deviceHeight != _deviceModel.Height;
                        var changed = model.Width != deviceWidth || model.Height != deviceHeight ||
                                      model.IsOther != isOther;
                        model.Width = deviceWidth;
                        model.Height = deviceHeight;
                        model.IsOther = isOther;
                        // Refiltering and auto-selecting the first item happen only when the model
                        // really changed, so an ordinary success leaves the selection alone.
                        if (changed)
                        {
                            FilterSchedules();
                            RefreshInterfaceDisplay(true, null);
                        }
                    }, true);
                }
            }
        });
    }

    /// <summary>
    /// DB 补写失败时把 uuid 转回 Dispatcher 并重新入队,等下一次设备选中时再补写。
    /// </summary>
    private void RequeueFailedPatchOnUi(string uuid)
    {
        TaskAsyncHelper.ToUiDispatcher(() =>
        {
            // The same uuid is never queued twice, even if several writes for it fail.
            if (!_pendingDevicePatchScheduleUuids.Contains(uuid))
                _pendingDevicePatchScheduleUuids.Add(uuid);
        }, true);
    }

    /// <summary>
    /// 在切换设备前,先记下当前选中的排期。
    /// </summary>
    private void SaveSelectionForDevice(string sn)
    {
        // Same rule as SaveSelectionForCurrentDevice, but for an explicit serial number, because
        // the caller has not yet switched _deviceModel.
        if (string.IsNullOrEmpty(sn) || SelectedSchedule == null)
            return;
        _selectedScheduleUuidByDeviceSn[sn] = SelectedSchedule.Uuid;
    }

    /// <summary>
    /// Receives the schedule record to show in the edit page, or null when no schedules remain. It
    /// is set by the owner of this view model.
    /// </summary>
    public Action<ScheduleData> LoadEditPageAction { get; set; }

    /// <summary>
    /// Called with the uuid and new name after an inline rename has been saved.
    /// </summary>
    public Action<string, string> RenameScheduleNameAction { get; set; }

    protected void RefreshInterfaceDisplay(bool isSelected = true, string oldSelectedScheduleUuid = null)
    {
        // With isSelected false nothing happens. Callers pass false when a selection already
        // exists and must not be moved.
        if (isSelected)
        {
            if (ScheduleLists?.Count > 0)
            {
                IsShowScheduleNone = false;
                _suppressScheduleEditTracking = true;
                try
                {
                    // A blank uuid selects the first bound item. A uuid not found in the bound
                    // list leaves the selection null.
                    if (string.IsNullOrWhiteSpace(oldSelectedScheduleUuid))
                    {
                        SelectedSchedule = ScheduleLists[0];
                    }
                    else
                    {
                        // The lookup is limited to the bound list, so a uuid that now sits in a
                        // hidden tab counts as not found.
                        var newSelectSchedule = ScheduleLists.FirstOrDefault(x => x.Uuid == oldSelectedScheduleUuid);
                        SelectedSchedule = newSelectSchedule;
                    }
                }
                finally
                {
                    _suppressScheduleEditTracking = false;
                }
            }
            else
            {
                // An empty bound list with an empty master list means there are no schedules at
                // all, so the edit page is cleared and the empty state shown. Otherwise the active
                // tab or filter hides everything.
                if (_allScheduleModel.Count == 0)
                {
                    LoadEditPageAction?.Invoke(null);
                    IsShowScheduleNone = true;
                }
                else
                {
                    IsShowSearchNoneText = true;
                }
            }
        }
    }

    /// <summary>
    /// 显示重命名窗口
    /// </summary>
    /// <param name="isRename">是否重命名</param>
    /// <param name="uuid">排期标识</param>
    /// <param name="scheduleName">排期名称</param>
    private void ShowRenameOrCopyWin(bool isRename = true, string uuid = "",
        string scheduleName = "")
    {
        // The prompt box is sized to the main window and shown modally, so the call returns only
        // after the user closes it.
        GeneralPromptBox win = new GeneralPromptBox()
        {
            Owner = Application.Current.MainWindow,
            ResizeMode = ResizeMode.CanResize,
            Width = Application.Current.MainWindow.ActualWidth,
            Height = Application.Current.MainWindow.ActualHeight
        };
        if (win.DataContext is GeneralPromptBoxViewModel viewModel)
        {

            // One result object is shared by the validator. Only IsVerificationPassed changes
            // between keystrokes, and the message always reports a duplicate name.
            var customVerificationResult = new CustomVerificationResult()
            {
                ReminderInformation = ResourceDictionaryManager.GetResource("Program_NameExists")
            };
            
            if (isRename)
            {
                viewModel.Title = ResourceDictionaryManager.GetResource("Text_Device_Rename");
                viewModel.TextBoxText = scheduleName;
                // The rename validator passes the schedule's current name as the exception, so
                // keeping the old name is not reported as a duplicate.
                viewModel.TextBoxCustomVerification = res =>
                {
                    customVerificationResult.IsVerificationPassed = !ScheduleNameIsExist(res, scheduleName);

                    return customVerificationResult;
                };

            }
            else
            {
                viewModel.Title = ResourceDictionaryManager.GetResource("Common_Copy_Text");
                viewModel.SecondTitle = ResourceDictionaryManager.GetResource("Scheduling_Name");
                viewModel.SecondHeadVisibility = true;
                // The copy dialog starts with a name produced by CreateCopyScheduleDataName, and
                // its validator rejects any name already in the master list.
                viewModel.TextBoxText = CreateCopyScheduleDataName(scheduleName);
                viewModel.TextBoxCustomVerification = res =>
                {
                    customVerificationResult.IsVerificationPassed = !ScheduleNameIsExist(res);

                    return customVerificationResult;
                };
            }

            // On confirm, the text box's final content is passed on, not the name the dialog
            // opened with.
            viewModel.CallBack = res =>
            {
                if (res == GeneralPromptBoxResultType.Confirm)
                {
                    ShowRenameOrCopyWinConfirm(uuid, viewModel.TextBoxText, isRename);
                }
            };
        }

        win.ShowDialog();
    }
    /// <summary>
    /// 节目重命名时，判断名称是否已存在
    /// </summary>
    /// <param name="name">需要判断的名称</param> 
    /// <param name="rename">需要重新创建的名</param> 
    /// <returns></returns>
    private bool ScheduleNameIsExist(string name, string rename = "")
    {
        // Compares case-sensitively against the master list. Example: with "Hall" in the list and
        // rename set to "Hall", typing "Hall" passes. For a copy, where rename is empty, the same
        // input fails.
        return _allScheduleModel.Any(x=>x.Name == name) && name != rename;
    }

    private void ShowRenameOrCopyWinConfirm(string uuid, string newName,  bool isRename = true)
    {
        // An empty uuid and any false result from RenameOrCopyScheduleData both end with the
        // rename-failed message below.
        if (!string.IsNullOrEmpty(uuid))
        {
            if (RenameOrCopyScheduleData(uuid, newName, isRename))
                return;
        }

        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
            ResultType.Error);
    }

    /// <summary>
    /// 调用服务 重命名排期或复制排期
    /// </summary>
    /// <param name="uuid">排期标识</param>
    /// <param name="newName">新排期名称 注：这个名称不是排期列表那个对象中的【名称】，它是由【重命名包装窗口】重新赋值的</param>
    /// <param name="isRename">是重命名【true】还是复制【false】</param> 
    private bool RenameOrCopyScheduleData(string uuid, string newName, bool isRename)
    {
        // The schedule is looked up in the bound list, and the new name must be non-empty before
        // the database is touched.
        var playlist = ScheduleLists?.FirstOrDefault(x => x.Uuid == uuid);
        if (playlist != null && !string.IsNullOrEmpty(newName))
        {
            var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(playlist.Uuid);
            if (scheduleData != null)
            {
                // The new name is written on the fetched record before branching, so the copy is
                // created under the name typed in the dialog.
                scheduleData.Name = newName;
                if (isRename)
                    return RenameScheduleData(scheduleData, playlist, newName);
                else
                    return CopyPlayListData(scheduleData, playlist);
            }
        }

        return false;
    }

    private bool RenameScheduleData(ScheduleData scheduleData, ScheduleModel scheduleModel, string newName)
    {
        // The model's name changes only after the database update succeeds.
        if (NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(scheduleData))
        {
            scheduleModel.Name = newName;
            // With an active search, a renamed item that no longer matches by name or by its "W*H"
            // text is removed from the bound list, but stays in the master list. Example: search
            // "lobby", rename to "Hall" at 1920*1080, and the item disappears.
            if (!string.IsNullOrWhiteSpace(SearchText) && !scheduleModel.Name.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase))
            {
                if (!$"{scheduleModel.Width}*{scheduleModel.Height}".Contains(SearchText))
                    ScheduleLists?.Remove(scheduleModel);
            }

            TrackScheduleOperation(SuperProgramOperationType.Rename, newName, true);
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Device_RenameSuccess"));

            return true;
        }
        else
        {
            TrackScheduleOperation(SuperProgramOperationType.Rename, newName, false, "重命名排期失败");
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                ResultType.Error);
            return false;
        }
    }
    private bool CopyPlayListData(ScheduleData scheduleData, ScheduleModel playlist)
    {
        // After this call the uuid held in scheduleData is used to load the new record, so the
        // copy is read back from the service.
        if (NormalSingleton<ScheduleListService>.Instance.CopyScheduleData(ref scheduleData))
        {
            var newScheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(scheduleData.Uuid);
            if (newScheduleData != null)
            {
                // The width, height and total duration come from the source model, not from the
                // reloaded record.
                var model = new ScheduleModel(newScheduleData.Uuid, newScheduleData.Name,
                    playlist.Width, playlist.Height, newScheduleData.DesktopCreateTime, newScheduleData.DesktopUpdateTime)
                {
                    TotalDuration = playlist.TotalDuration,
                    DesktopUpdateTime = newScheduleData.DesktopUpdateTime,
                    RightButtonAction = RightButton,
                    RenameSaveAction = RenameScheduleName,
                };

                // The copy is placed in the same tab as its source.
                model.IsOther = playlist.IsOther; 
                // The copy goes to the top of both the bound and the master list, and the tab
                // snapshots are rebuilt next.
                ScheduleLists?.Insert(0, model);
                _allScheduleModel.Insert(0, model);
                FilterSchedules();
                // The keyword is cleared without running the filter, so every item in the active
                // tab becomes visible and the selection is left alone.
                ClearSearchSilently();
                IsShowScheduleNone = false;
                // Selecting the copy loads its edit page, but under the suppress flag it emits no
                // Edit event, only the Copy event below.
                _suppressScheduleEditTracking = true;
                try
                {
                    SelectedSchedule = model;
                }
                finally
                {
                    _suppressScheduleEditTracking = false;
                }

                TrackScheduleOperation(SuperProgramOperationType.Copy, newScheduleData.Name, true);
                // Without a device the copy keeps the source's resolution for now and is queued
                // for the resolution patch.
                if (_deviceModel == null)
                    _pendingDevicePatchScheduleUuids.Add(newScheduleData.Uuid);
                // The toast is posted at ApplicationIdle priority, so it runs after the
                // higher-priority dispatcher work queued by the selection change.
                UiDispatcherHelper.Post(() =>
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"));
                }, DispatcherPriority.ApplicationIdle);

                
                return true;
            }
        }
        // Reached when either the copy or the reload of the new record fails.
        TrackScheduleOperation(SuperProgramOperationType.Copy, playlist.Name, false,
            "复制排期失败");
        return false;
    }

    /// <summary> 创建复制排期的名称 </summary>
    private string CreateCopyScheduleDataName(string name)
    {
        // A null bound list returns the name unchanged. Otherwise the name gets "_" plus the
        // duplicate-text resource as a prefix, and the next free number is appended.
        if (ScheduleLists != null)
        {
            name = name + "_" + ResourceDictionaryManager.GetResource("Program_DuplicateText");
            var nums = new List<int>();
            foreach (var item in _allScheduleModel)
            {
                // Only names that start with the prefix and end in a positive integer count.
                // Example with prefix "Lobby_X": "Lobby_X1" and "Lobby_X3" give [1, 3], while
                // "Lobby_Xa" and "Lobby_X" are ignored.
                if (int.TryParse(GetSuffixAfterPrefix(item.Name, name), out var num))
                {
                    if (num > 0)
                        nums.Add(num);
                }
            }

            // Continuing the example, the result is "Lobby_X4". With no numbered copies it is
            // "Lobby_X1".
            if (nums.Count > 0)
                name = name + (nums.Max() + 1);
            else
                name = name + 1;
        }

        return name;
    }

    private void TrackScheduleOperation(SuperProgramOperationType operationType, string programName, bool success,
      string reason = "", string value = "")
    {
        // The properties are built inside a lambda, so the tracking manager builds them only when
        // it actually records the event. Without a device, the serial number and model id are sent
        // as empty strings.
        var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);

        TrackingPointManager.Instance.TryTrackSuperProgram(operationType, () => TrackingPointBuilder.BuildSuperProgramProperties(
            operationType,
            terminalType,
            _deviceModel?.Sn ?? "",
            programName,
            success,
            reason,
            _deviceModel?.ModelId.ToString() ?? "",
            value));
    }

    protected ObservableCollection<ScheduleModel> ScheduleModelsByDB(List<ScheduleData> scheduleDatas)
    {
        // Returns an empty collection when there is no data or no device, so IsOther is only ever
        // computed against a real device.
        if (scheduleDatas != null && scheduleDatas.Count > 0 && _deviceModel != null)
        {
            var scheduleModels = new ObservableCollection<ScheduleModel>();
            foreach (var scheduleData in scheduleDatas)
            {
                var model = new ScheduleModel(scheduleData.Uuid, scheduleData.Name,
                    scheduleData.Width, scheduleData.Height, scheduleData.DesktopCreateTime, scheduleData.DesktopUpdateTime)
                {
                    IsOther = (int)scheduleData.Width != DeviceModel?.Width ||
                              (int)scheduleData.Height != DeviceModel?.Height,
                    RightButtonAction = RightButton,
                    RenameSaveAction = RenameScheduleName,
                    DesktopCreateTime = scheduleData.DesktopCreateTime,
                    DesktopUpdateTime = scheduleData.DesktopUpdateTime,
                    Size = scheduleData.FileSize,
                };
                scheduleModels.Add(model);
            }

            // Newest update first. Callers rely on this when they select index 0 as "the first
            // item".
            var orderedPlaylist = scheduleModels?.OrderByDescending(x => x.DesktopUpdateTime);
            if (orderedPlaylist != null)
            {
                return new ObservableCollection<ScheduleModel>(orderedPlaylist);
            }
        }

        return new ObservableCollection<ScheduleModel>();
    }

    public static string GetSuffixAfterPrefix(string input, string prefix)
    {
        // The prefix is escaped, so dots or brackets in schedule names match literally. The
        // pattern is anchored at the start, and group 1 captures the rest. Example: input
        // "A.B_X12" with prefix "A.B_X" gives "12".
        string pattern = $"^{Regex.Escape(prefix)}(.*)";
        try
        {
            // The one-second timeout bounds the match. A timeout or any other exception is logged
            // and produces an empty string.
            var match = Regex.Match(input, pattern, RegexOptions.None, TimeSpan.FromSeconds(1));
            if (match.Success && match.Groups.Count > 1)
            {
                return match.Groups[1].Value;
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.PerformanceMonitor, "GetSuffixAfterPrefix Exception", ex);
        }

        // An empty string never parses as an int, so CreateCopyScheduleDataName ignores
        // non-matching names.
        return string.Empty;
    }

    #region 关键字

    private void ClearSearch()
    {
        // Goes through the property, so the filter runs again and may reselect or auto-select.
        SearchText = string.Empty;
    }

    /// <summary>
    /// 静默清空：只清空ViewModel中的变量_searchText 以及所有显示在界面的关键字都Visibility=Visible，不触发搜索过滤
    /// </summary>
    private void ClearSearchSilently()
    {
        // The field is written directly to avoid SearchTextChanged. The view only needs the change
        // notification.
        _searchText = string.Empty;

        RaisePropertyChanged(nameof(SearchText));


        // Only the active tab's items are reset. Items in other tabs keep the Visibility left by
        // the last search.
        foreach (var program in GetFilterSchedules())
        {
            program.Visibility = Visibility.Visible;
        }

        
        IsShowSearchNoneText = false;
    }

    #region 设备型号搜索条件
    #region IsShowSearchNoneText

    private bool _isShowSearchNoneText;

    public bool IsShowSearchNoneText
    {
        get => _isShowSearchNoneText;
        set => SetProperty(ref _isShowSearchNoneText, value);
    }

    /// <summary>
    /// 无排期展示
    /// </summary>
    private bool _isShowScheduleNone;

    public bool IsShowScheduleNone
    {
        get { return _isShowScheduleNone; }
        set
        {
            SetProperty(ref _isShowScheduleNone, value);
        }
    }

    private bool _isShowOtherSchedule;

    public bool IsShowOtherSchedule
    {
        get { return _isShowOtherSchedule; }
        set { SetProperty(ref _isShowOtherSchedule, value); }
    }

    private bool _isShowCurrentSchedule;

    public bool IsShowCurrentSchedule
    {
        get { return _isShowCurrentSchedule; }
        set { SetProperty(ref _isShowCurrentSchedule, value); }
    }

    public bool AddButtonIsEnable
    {
        get { return _addButtonIsEnable; }
        set { SetProperty(ref _addButtonIsEnable, value); }
    }


    #endregion IsShowSearchNoneText

    #endregion 设备型号搜索条件

    private string _searchText;

    /// <summary>
    /// 关键字
    /// </summary>
    public string SearchText
    {
        get { return _searchText; }
        set
        {
            // The filter runs on every assignment, even when the value is unchanged.
            SetProperty(ref _searchText, value);
            SearchTextChanged(value);
        }
    }

    public void SearchTextChanged(string searchText)
    {
        // An item matches on its name (culture-aware, case-insensitive) or on its "Width*Height"
        // text (case-sensitive). Example: "1920" matches a 1920x1080 schedule whose name has no
        // digits. Empty text shows everything.
        foreach (var program in GetFilterSchedules())
        {
            if (string.IsNullOrEmpty(searchText) ||
                program.Name.Contains(searchText, StringComparison.CurrentCultureIgnoreCase) ||
                $"{program.Width}*{program.Height}".Contains(searchText))
                program.Visibility = Visibility.Visible;
            else
                program.Visibility = Visibility.Collapsed;
        }

        // Only the first selected master item is taken, so with several ticked items the selection
        // moves to the earliest one. The setter ignores it if it is already selected.
        var oldSelectProgram = _allScheduleModel.FirstOrDefault(x => x.IsSelected);
        if (oldSelectProgram != null)
            SelectedSchedule = oldSelectProgram;
        // Auto-selects only when nothing is selected. That picks ScheduleLists[0], whether or not
        // the filter hid it.
        RefreshInterfaceDisplay(SelectedSchedule == null);

        // The "no result" text needs a non-empty keyword and no visible bound item, so an empty
        // list without a keyword never shows it.
        IsShowSearchNoneText = ScheduleLists != null &&
                               !ScheduleLists.Any(x => x.Visibility == Visibility.Visible) &&
                               !string.IsNullOrEmpty(searchText);
    }

    #endregion 关键字

    #region 播放区功能

    private Visibility _deviceImportBtnVisibility;

    public Visibility DeviceImportBtnVisibility
    {
        get { return _deviceImportBtnVisibility; }
        set
        {
            SetProperty(ref _deviceImportBtnVisibility, value);
        }
    }
    #region 设备导入 

    private ICommand _importLocalScheduleCommand;
    
    public ICommand ImportLocalScheduleCommand
    {
        get
        {
            return _importLocalScheduleCommand ?? (_importLocalScheduleCommand =
                new DelegateCommand<object>(OnImportLocalSchedule, arg => { return true; }));
        }
    }
    

    /// <summary>
    /// 点击导入本地文件
    /// </summary>
    /// <param name="obj"></param>
    public void OnImportLocalSchedule(object obj)
    {
        // The folder picker starts in the last used folder, or on the Desktop.
        CommonOpenFileDialog dlg = new CommonOpenFileDialog
        {
            Title = ResourceDictionaryManager.GetResource("Program_EditImport"),
            IsFolderPicker = true, //选择文件/文件夹
            AllowNonFileSystemItems = true,
            Multiselect = false
        };
        var lastPath = GetLastExportPath();
        dlg.InitialDirectory = lastPath;
        var result = dlg.ShowDialog();
        if (result != CommonFileDialogResult.Ok)
            return;
        var selectedPath = dlg.FileName;
        // Cancelling or picking a missing folder ends here, with only a log line for the invalid
        // case.
        if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
        {
            NLogHelper.LogError("selectedPath unvalid");
            return;
        }
        
        // The folder is remembered even if the import later finds nothing to import.
        SaveLastExportPath(selectedPath);
        ExcuteImportScheduleData(selectedPath);
    }

    private static void ConfirmCancelImportExport(
        CancellationTokenSource cts,
        ImportExportProgressUiUpdater? progressUpdater,
        ProgressWindow progressWindow)
    {
        // The token is cancelled first so the worker stops, then the updater is disposed and the
        // window closed. Closing the window ends the ShowDialog that started the operation.
        cts.Cancel();
        progressUpdater?.Dispose();

        if (progressWindow.IsVisible)
            progressWindow.Close();
    }

    private static void CloseImportExportProgressWindow(
        ImportExportProgressUiUpdater? progressUpdater,
        ProgressWindow progressWindow)
    {
        // Same cleanup as on cancel, but without touching the token. It is used when the work ends
        // on its own.
        progressUpdater?.Dispose();
        if (progressWindow.IsVisible)
            progressWindow.Close();
    }

    private void ExcuteImportScheduleData(string selectedPath)
    {
        // 获取屏幕排期名称
        GetScheduleNameList(_scheduleLists, out var scheduleNames);
        // 获取节目
        GetProgramNameLists(out var programNames);

        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Program_EditImport"),
            StaticText = ResourceDictionaryManager.GetResource("Program_Import_Running"),
            IsCancelButtonVisible = true,
        };
        CancellationTokenSource cts = new CancellationTokenSource();
        ImportExportProgressUiUpdater? progressUpdater = null;
        // Captured by the cancel dialog to pick batch or single wording. The worker sets it once
        // the item count is known.
        var isBatchImport = false;

        // 添加导入取消按钮点击回调函数
        progressWindow.CancelCommand = new RelayCommand((_) =>
        {
            DialogWindow dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Confirm);
                dialogBoxViewModel.Content = isBatchImport
                    ? ResourceDictionaryManager.GetResource("Schedule_BatchImport_CancelConfirmTip")
                    : ResourceDictionaryManager.GetResource("Schedule_Import_CancelConfirmTip");
                dialogBoxViewModel.ConfirmCallback = () =>
                {
                    ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                };
                dialogWindow.ShowDialog();
            }
        });

        // The worker runs off the UI thread. Its ScheduleImportJobResult is passed to the
        // completion callback below.
        TaskAsyncHelper.RunWithParam(
            (Action<ProgressStatus, int, string>? param) =>
            {
                // The item count comes from the command file in the import folder. A missing or
                // unreadable file counts as 0, which is reported as "no schedule". Example: three
                // program entries make this a batch import.
                var importCount = GetScheduleImportItemCount(selectedPath);
                if (importCount == 0)
                    return new ScheduleImportJobResult { IsEmpty = true, };

                // The token is checked both before and after the progress updater is created.
                // Either hit returns a canceled result with 0 of importCount done.
                if (cts.IsCancellationRequested)
                {
                    return new ScheduleImportJobResult
                    {
                        IsBatch = importCount > 1,
                        BatchResult = BatchImportExportResult.CanceledResult(0, importCount),
                    };
                }

                isBatchImport = importCount > 1;
                // The updater is created synchronously on the UI thread, so it exists before any
                // progress is reported.
                UiDispatcherProvider.Invoke(() =>
                {
                    progressUpdater = new ImportExportProgressUiUpdater(progressWindow, isBatchImport, false);
                    UpdateImportExportProgressText(progressWindow, isBatchImport, false, 0, importCount);
                });
                if (cts.IsCancellationRequested)
                {
                    return new ScheduleImportJobResult
                    {
                        IsBatch = isBatchImport,
                        BatchResult = BatchImportExportResult.CanceledResult(0, importCount),
                    };
                }

                if (isBatchImport)
                {
                    var updater = progressUpdater;
                    return new ScheduleImportJobResult
                    {
                        IsBatch = true,
                        BatchResult = BatchScheduleImportBLL.Import(
                            selectedPath, scheduleNames, programNames,
                            (int completed, int total, int pct) => updater.ReportBatch(completed, total, pct),
                            cts.Token),
                    };
                }

                var singleUpdater = progressUpdater;
                // Progress reports are forwarded through the single-item updater. A failure shows
                // the service's message, or a generic retry text, unless the user has already
                // cancelled.
                Action<ProgressStatus, int, string> updateProgress = (taskStatus, progress, errorMsg) =>
                {
                    singleUpdater.ReportSingle(taskStatus, progress, (status, prog) =>
                    {
                        if (status == ProgressStatus.Fail)
                        {
                            if (!cts.IsCancellationRequested)
                            {
                                if (!string.IsNullOrEmpty(errorMsg))
                                {
                                    ResultBox.Instance.ShowResult(errorMsg, ResultType.Error);
                                }
                                else
                                {
                                    ResultBox.Instance.ShowResult(
                                        ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                                        ResultType.Error);
                                }
                            }

                            return;
                        }

                        // Any other status and item progress are turned into the overall bar
                        // value.
                        var progressValue =
                            ImportExportShared.CalculateOverallProgress(status, prog);
                        progressWindow.ProgressValue = (int)progressValue;
                    });
                };
                // Blocks the worker until the single import finishes or is cancelled through the
                // token.
                var isSuccess = ScheduleImportBLL.ImportSchedule(selectedPath, scheduleNames, programNames,
                    updateProgress, cts.Token);
                return new ScheduleImportJobResult { IsBatch = false, SingleSuccess = isSuccess, };
            },

            null,
            job =>
            {
                // A null updater means the job ended before it was created, either empty or
                // cancelled early, so the window is closed directly.
                if (progressUpdater != null)
                {
                    CloseImportExportProgressWindow(progressUpdater, progressWindow);
                }
                else if (progressWindow.IsVisible)
                {
                    progressWindow.Close();
                }

                // A null job is treated like an empty import folder.
                if (job == null || job.IsEmpty)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_BatchImport_NoSchedule"),
                        ResultType.Error);

                    return;
                }

                if (job.IsBatch)
                {
                    HandleBatchScheduleImportResult(job.BatchResult, cts);
                    return;
                }

                var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);
                // A cancelled single import shows a warning and no tracking event. The list is
                // still reloaded if the import had already succeeded.
                if (cts.IsCancellationRequested)
                {
                    // 用户点 X 自己取消,无论导入到/否成功,都不算操作失败
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Import_Canceled"),
                        ResultType.Warn);
                    if (job.SingleSuccess)
                        Loaded(null);
                }
                else
                {
                    // A non-cancelled single import is tracked as success or failure.
                    TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Import, () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                        terminalType,
                        _deviceModel?.Sn ?? "",
                        "",
                        job.SingleSuccess,
                        job.SingleSuccess ? "" : ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                        "本地导入",
                        _deviceModel?.ModelId.ToString() ?? ""
                    ));
                    // Only success reloads the list and edit page and shows the success toast. The
                    // failure message was already shown from the progress callback.
                    if (job.SingleSuccess)
                    {
                        Loaded(null);
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"));
                    }
                }


            });

        // The worker was started before this blocking call. One of the close paths above ends the
        // dialog.
        progressWindow.ShowDialog();
    }

    private void HandleBatchScheduleImportResult(BatchImportExportResult? result, CancellationTokenSource cts)
    {
        // A null result shows nothing.
        if (result == null)
            return;

        var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);
        // A cancellation, whether reported by the import logic or requested by the user, is not
        // counted as a failure. Any items that finished are still loaded into the list.
        if (result.Outcome == BatchImportExportOutcome.Canceled || cts.IsCancellationRequested)
        {
            // 用户点 X 触发的取消,无论导入到/否已完成项,都不算操作失败
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("Program_Import_Canceled"),
                ResultType.Warn);
            if (result.CompletedCount > 0)
                Loaded(null);
            return;
        }

        // A failure names the failing item and its error, is tracked, and still reloads the list
        // when earlier items were imported.
        if (result.Outcome == BatchImportExportOutcome.Failed)
        {
            var failedItem = result.FailedItem;
            ResultBox.Instance.ShowResult(string.Format(
                    ResourceDictionaryManager.GetResource("Program_BatchImport_FailedItem"),
                    failedItem?.Name ?? string.Empty,
                    failedItem?.ErrorMessage ?? ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry")),
                ResultType.Error);
            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Import,
                () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                    terminalType,
                    _deviceModel?.Sn ?? "",
                    failedItem?.Name ?? "",
                    false,
                    failedItem?.ErrorMessage ?? ResourceDictionaryManager.GetResource("Program_Import_Failed_Retry"),
                    "本地导入",
                    _deviceModel?.ModelId.ToString() ?? ""
                ));
            if (result.CompletedCount > 0)
                Loaded(null);
            return;
        }

        // A complete success is tracked, reloads the list and shows the success toast.
        TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Import,
            () => TrackingPointBuilder.BuildImportSuperProgramProperties(
                terminalType,
                _deviceModel?.Sn ?? "",
                "",
                true,
                "",
                "本地导入",
                _deviceModel?.ModelId.ToString() ?? ""
            ));
        Loaded(null);
        ResultBox.Instance.ShowResult(
            ResourceDictionaryManager.GetResource("Program_Import_SuccessTip"));
    }

    private static int GetScheduleImportItemCount(string selectedPath)
    {
        // The count is read from the command file inside the folder that ImportExportShared
        // resolves from the picked path.
        var importPath = ImportExportShared.GetImportPath(selectedPath);
        var commandPath = Path.Combine(importPath, "command.json");
        return ScheduleImportBLL.GetJsonFileData(commandPath)?.ProgramInfos.Count ?? 0;
    }

    private static void UpdateImportExportProgressText(
        ProgressWindow window,
        bool isBatch,
        bool isExport,
        int completed,
        int total)
    {
        // Chooses one of four resource keys. Batch texts are formatted with completed and total as
        // arguments 0 and 1; single texts are used as they are.
        var resourceKey = isBatch
            ? (isExport ? "Program_Export_Running_Batch" : "Program_Import_Running_Batch")
            : (isExport ? "Program_Export_Running" : "Program_Import_Running");

        window.StaticText = isBatch
            ? string.Format(ResourceDictionaryManager.GetResource(resourceKey), completed, total)
            : ResourceDictionaryManager.GetResource(resourceKey);
    }

    private void GetScheduleNameList(ObservableCollection<ScheduleModel> scheduleLists, out List<string> scheduleNames)
    {
        // A null list gives an empty name list rather than null.
        scheduleNames = scheduleLists?.Select(schedule => schedule.Name).ToList() ?? new List<string>();
    }

    private void GetProgramNameLists(out List<string> programNames)
    {
        // Names of all playlists known to PlayListService. A null result is logged and replaced
        // with an empty list.
        var playListDataLists = NormalSingleton<PlayListService>.Instance.GetPlayListDatas();
        if (playListDataLists == null)
        {
            NLogHelper.LogError("playListDataLists empty");
            programNames = new List<string>();
            return;
        }

        programNames = playListDataLists.Select(program => program.Name).ToList();
    }

    #endregion 设备导入 

    #region 设备导出
    private ICommand _OpenDeviceProgramWindowCommand;

    /// <summary>
    /// 设备导出
    /// </summary>
    public ICommand OpenDeviceProgramWindowCommand
    {
        get
        {
            return _OpenDeviceProgramWindowCommand ?? (_OpenDeviceProgramWindowCommand =
                new DelegateCommand<object>(OnOpenDeviceProgramWindow, arg => { return true; }));
        }
    }

    /// <summary>
    /// 打开节目导出窗口
    /// </summary>
    /// <param name="obj"></param>
    public void OnOpenDeviceProgramWindow(object obj)
    {
    }

    #endregion 设备导出

    #endregion 播放区功能

    #region 节目列表右键功能

    protected Action<string, int, string> RightButtonAction;
    private void RightButton(string uuid, int type, string name)
    {
        // Type codes: 2 rename, 1 delete, 0 copy, 4 export, 5 USB play. Any other code, for
        // example 3, is forwarded to RightButtonAction for a derived or owning handler.
        if (type == 2)
        {
            RenameScheduleData(uuid, name);
        }
        else if (type == 1)
        {
            // When multi-selection is active and the right-clicked item is one of the selected
            // rows, every selected row is deleted. Otherwise only the clicked item is.
            if (IsMultiSelect && CheckIsMultiSelected(uuid))
            {
                DeleteSchedules();
            }
            else
            {
                DeleteScheduleData(uuid, name);
            }
        }
        else if (type == 0)
        {
            CopyScheduleData(uuid, name);
        }
        else if (type == 4)
        {
            ExportScheduleData(uuid, name);
        }
        else if(type == 5)
        {
            UDiskPlay(uuid, name);
        }
        else
        {
            // Null-conditional, so unknown codes are ignored when no handler is set.
            RightButtonAction?.Invoke(uuid, type, name);
        }
    }

    /// <summary>
    /// The name and model from the moment inline editing started, so a rejected rename can put the
    /// old name back.
    /// </summary>
    private string _renamePlayListName;
    private ScheduleModel _renameProgramModel;

    /// <summary>
    /// 还原节目名称
    /// </summary>
    private void ResetPlayListName()
    {
        // Only restores when both the model and a non-blank old name are known.
        if (_renameProgramModel != null && !string.IsNullOrWhiteSpace(_renamePlayListName))
            _renameProgramModel.Name = _renamePlayListName;
    }

    /// <summary>
    /// 重命名排期
    /// </summary>
    /// <param name="uuid"></param>
    /// <param name="name"></param>
    public void RenameScheduleData(string uuid, string name)
    {
        // This only switches the row into inline edit mode. The save happens in
        // RenameScheduleName, called through the model's RenameSaveAction.
        var scheduleModel = ScheduleLists?.FirstOrDefault(x => x.Uuid == uuid);
        if (scheduleModel != null)
        {
            scheduleModel.IsEdit = true;
            _renamePlayListName = name;
            _renameProgramModel = scheduleModel;
        }
    }

    private void RenameScheduleName(string Uuid, string newName)
    {
        // 读取要重命名的节目
        var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(Uuid);
        // Checks run in order: record exists, name changed, not empty, allowed characters and
        // length, not already used, not only symbols. The first failing check restores the old
        // name and shows its message. An unchanged name returns without any message.
        if (scheduleData == null)
            return;

        // 如果名称没变更不需要修改
        if (scheduleData.Name == newName)
            return;

        // 如果传入的名称为空
        if (string.IsNullOrEmpty(newName))
        {
            ResetPlayListName();
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameEmpty"),
                ResultType.Error);
            return;
        }

        // 重命名字符校验
        if (!RegexHelper.IsTryMatch(newName, @"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]{1,64}$"))
        {
            // The charset rule allows 1 to 64 letters, digits, combining marks, spaces and the
            // listed ASCII symbols. Example: "Hall/1" is rejected because of '/'.
            ResetPlayListName();
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_RenameFailed"),
                ResultType.Error);
            return;
        }

        // 重命名名称校验
        if (NormalSingleton<ScheduleListService>.Instance.CheckScheduleNameIsExists(newName))
        {
            ResetPlayListName();
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_NameExists"),
                ResultType.Error);
            return;
        }

        if (RegexHelper.IsTryMatch(newName, @"^[\p{P}\p{S}]+$"))
        {
            // "!!!" passes the charset rule but is rejected here, because it consists only of
            // punctuation and symbols.
            ResetPlayListName();
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PureSymbolsNotAllowed"),
                ResultType.Error);
            return;
        }

        // 节目重命名
        scheduleData.Name = newName;
        // After the database update succeeds, the owner is told through RenameScheduleNameAction.
        // This path does not reapply the keyword filter.
        if (NormalSingleton<ScheduleListService>.Instance.UpdateScheduleData(
                scheduleData))
        {
            RenameScheduleNameAction?.Invoke(Uuid, newName);
            TrackScheduleOperation(SuperProgramOperationType.Rename, newName, true);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameSuccess"),
                ResultType.Success);
        }
        else
        {
            TrackScheduleOperation(SuperProgramOperationType.Rename, newName, false, "重命名排期失败");
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_RenameFailed"),
                ResultType.Error);
        }
    }

    /// <summary>
    /// 复制排期
    /// </summary>
    /// <param name="uuid"></param>
    /// <param name="name"></param>
    public void CopyScheduleData(string uuid, string name)
    {
        // Opens the shared prompt in copy mode, prefilled with a suggested unique name.
        ShowRenameOrCopyWin(false, uuid, name);
    }

    #endregion  节目列表右键功能

    #region  批量导出

    private ICommand _batchExportScheduleCommand;

    public ICommand BatchExportScheduleCommand
    {
        get
        {
            return _batchExportScheduleCommand ?? (_batchExportScheduleCommand =
                new DelegateCommand<object>(OnBatchExportSchedule,
                    _ =>
                    {
                        return true;           
                    }));
        }
    }

    private void OnBatchExportSchedule(object obj)
    {
        // 获取所有选中的排期
        var selectedSchedules = ScheduleLists?.Where(x => x.IsSelected).ToList();
        // Batch export needs at least two ticked rows in the bound list. A single schedule is
        // exported through the right-click menu instead.
        if (selectedSchedules == null || selectedSchedules.Count < 2)
            return;

        // 选择导出目录
        CommonOpenFileDialog dlg = new CommonOpenFileDialog
        {
            Title = ResourceDictionaryManager.GetResource("Program_EditExport"),
            IsFolderPicker = true, //选择文件/文件夹
            AllowNonFileSystemItems = true,
            Multiselect = false
        };
        var lastPath = GetLastExportPath();
        dlg.InitialDirectory = lastPath;
        var result = dlg.ShowDialog();
        if (result != CommonFileDialogResult.Ok)
            return;

        var selectedPath = dlg.FileName;
        if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
        {
            NLogHelper.LogError("selectedPath unvalid");
            return;
        }

        SaveLastExportPath(selectedPath);
        ExcuteBatchExportScheduleData(selectedSchedules, selectedPath);
    }

    private void ExcuteBatchExportScheduleData(List<ScheduleModel> selectedSchedules, string selectedPath)
    {
        // Rows whose record no longer exists are dropped. If fewer than two remain, the export
        // stops without any message.
        var scheduleDatas = selectedSchedules
            .Select(s => NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(s.Uuid))
            .Where(s => s != null)
            .Cast<ScheduleData>()
            .ToList();
        if (scheduleDatas.Count < 2)
            return;

        var totalItems = scheduleDatas.Count;
        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
        };
        UpdateImportExportProgressText(progressWindow, isBatch: true, isExport: true, 0, totalItems);
        progressWindow.IsCancelButtonVisible = true;
        var cts = new CancellationTokenSource();
        // The updater is created on the UI thread before the worker starts, so batch progress can
        // be reported from the first item.
        var progressUpdater = new ImportExportProgressUiUpdater(progressWindow, isBatch: true, isExport: true);

        progressWindow.CancelCommand = new RelayCommand((_) =>
        {
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Confirm);
                dialogBoxViewModel.Content =
                    ResourceDictionaryManager.GetResource("Schedule_BatchExport_CancelConfirmTip");
                dialogBoxViewModel.ConfirmCallback = () =>
                {
                    ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                };
                dialogWindow.ShowDialog();
            }
        });

        TaskAsyncHelper.RunWithParam(
            (Action<ProgressStatus, int, string>? _) =>
            {
                // The export runs on the worker with the cancellation token and reports completed,
                // total and percent to the updater.
                return BatchScheduleExportBLL.Export(
                    scheduleDatas, DeviceModel, selectedPath,
                    (int completed, int total, int pct) => progressUpdater.ReportBatch(completed, total, pct),
                    cts.Token);
            },
            null,
            result =>
            {
                // The window is closed before any message so the toast is not hidden behind it.
                CloseImportExportProgressWindow(progressUpdater, progressWindow);

                if (result == null)
                    return;

                // Cancellation shows the cancel text with the Success style and is not reported as
                // an error.
                if (result.Outcome == BatchImportExportOutcome.Canceled || cts.IsCancellationRequested)
                {
                    ResultBox.Instance.ShowResult(
                        ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel"),
                        ResultType.Success);
                    return;
                }

                if (result.Outcome == BatchImportExportOutcome.Failed)
                {
                    var failedItem = result.FailedItem;
                    ResultBox.Instance.ShowResult(
                        ExportFailureMessageHelper.Build(
                            failedItem?.Name ?? string.Empty, true,
                            failedItem?.ErrorCode ?? ExportErrorCode.Unknown,
                            failedItem?.ErrorMessage,
                            key => ResourceDictionaryManager.GetResource(key)),
                        ResultType.Error);
                    return;
                }

                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"));
            });

        progressWindow.ShowDialog();
    }

    #endregion

    #region  单排期导出
    public async void ExportScheduleData(string uuid, string name)
    {
        // async void, so every exception is caught and logged here instead of reaching the
        // dispatcher.
        try
        {
            await ExportScheduleDataAsync(uuid, name);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Common, "Single schedule export UI failed", ex);
        }
    }

    private async Task ExportScheduleDataAsync(string uuid, string name)
    {
        var dlg = new CommonOpenFileDialog
        {
            Title = ResourceDictionaryManager.GetResource("Program_EditExport"),
            IsFolderPicker = true,
            AllowNonFileSystemItems = true,
            Multiselect = false
        };
        // The dialog starts in the last used folder, and a valid choice becomes the new remembered
        // folder.
        dlg.InitialDirectory = GetLastExportPath();

        if (dlg.ShowDialog() != CommonFileDialogResult.Ok)
            return;

        var selectedPath = dlg.FileName;
        if (string.IsNullOrEmpty(selectedPath) || !Directory.Exists(selectedPath))
        {
            NLogHelper.LogError("selectedPath unvalid");
            return;
        }

        SaveLastExportPath(selectedPath);
        await ExcuteExportScheduleData(uuid, selectedPath);
    }

    private async Task ExcuteExportScheduleData(string uuid, string selectedPath)
    {
        // A deleted schedule is reported as a failed export before any window opens.
        var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(uuid);
        if (scheduleData == null)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Program_Export_Failed"),
                ResultType.Error);
            return;
        }

        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
        };

        UpdateImportExportProgressText(progressWindow, isBatch: false, isExport: true, 0, 1);
        progressWindow.IsCancelButtonVisible = true;

        var cts = new CancellationTokenSource();
        var progressUpdater = new ImportExportProgressUiUpdater(progressWindow, isBatch: false, true);
        // Holds the single final status (success, failure or cancel) reported by the worker, the
        // progress callback and the cancel dialog.
        SingleExportOperation operation = new SingleExportOperation();
        // Written by the export's onFailure callback and read when a Fail progress report arrives,
        // so the operation's error code matches what the export reported.
        var exportErrorCode = ExportErrorCode.Unknown;
        var itemName = scheduleData.Name;
        // The device and its identifiers are captured at start, so tracking describes the device
        // the export actually used.
        var exportDevice = DeviceModel;
        var exportDeviceSn = exportDevice?.Sn ?? "";
        var exportDeviceModelId = exportDevice?.ModelId.ToString() ?? "";

        progressWindow.CancelCommand = new RelayCommand((_) =>
        {
            var dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Confirm);
                dialogBoxViewModel.Content = string.Format(
                    ResourceDictionaryManager.GetResource("Schedule_Export_CancelConfirmTip"),
                    itemName);
                dialogBoxViewModel.ConfirmCallback = () =>
                {
                    // When TryCancel returns false, for example because the operation already
                    // finished, confirming the dialog changes nothing.
                    if (!operation.TryCancel())
                        return;
                    ConfirmCancelImportExport(cts, progressUpdater, progressWindow);
                };
                dialogWindow.ShowDialog();
            }
        });

        Action<ProgressStatus, int, string> updateProgress = (status, progress, error) =>
        {
            // A reported failure is only recorded in the operation. The message is shown after the
            // run finishes.
            if (status == ProgressStatus.Fail)
            {
                operation.TryFail(error, exportErrorCode);
                return;
            }

            progressUpdater.ReportSingle(status, progress, (progressStatus, itemProgress) =>
            {
                progressWindow.ProgressValue =
                    (int)ImportExportShared.CalculateOverallProgress(progressStatus, itemProgress);
            });
        };

        async Task RunExportAsync()
        {
            // Yielding first lets this method return, so ShowDialog below opens before any export
            // work starts.
            await Task.Yield();
            try
            {
                // The export runs on the shared background queue and is tied to the dialog's
                // token.
                await SingleExportQueueRunner.RunAsync(
                    BackgroundTaskQueue.Instance,
                    token =>
                    {
                        try
                        {
                            // A cancellation that arrives before the export starts surfaces as an
                            // OperationCanceledException in the catch below.
                            token.ThrowIfCancellationRequested();

                            var success = ScheduleExportBLL.ExportSchedule(scheduleData, exportDevice, selectedPath, false,
                                updateProgress, token, onFailure: code => exportErrorCode = code);
                            operation.TryComplete(success);
                            return success;
                        }
                        catch (Exception)
                        {
                            operation.TryFail();
                            throw;
                        }
                    },
                    cts.Token);
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation exception that the dialog did not request counts as a failure and
                // is logged.
                if (operation.Result.Status != SingleExportStatus.Canceled)
                {
                    operation.TryFail();
                    NLogHelper.LogError(LogModuleType.Common, "Single export canceled unexpectedly", ex);
                }
            }
            catch (Exception ex)
            {
                operation.TryFail();
                NLogHelper.LogError(LogModuleType.Common, "Single export failed", ex);
            }
            finally
            {
                try
                {
                    // The cancel command is removed first, so no confirmation can open after the
                    // work has ended. Closing the window lets the awaiting finally below continue.
                    progressWindow.CancelCommand = null;
                    CloseImportExportProgressWindow(progressUpdater, progressWindow);
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Common, "Single export cleanup failed", ex);
                }
                finally
                {
                    cts.Dispose();
                }
            }

            // The result is read only after cleanup, so the window is gone before tracking and
            // messages.
            var result = operation.Result;
            try
            {
                TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Export, () => TrackingPointBuilder.BuildSuperProgramProperties(
                    SuperProgramOperationType.Export,
                    OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite),
                    exportDeviceSn,
                    itemName,
                    result.Status == SingleExportStatus.Success,
                    result.Status == SingleExportStatus.Failed ? result.Error ?? ResourceDictionaryManager.GetResource("Program_Export_Failed") : "",
                    exportDeviceModelId,
                    ""));
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Common, "Single export tracking failed", ex);
            }

            // A cancel status, or a failure carrying the Cancel error code, shows the cancel text
            // rather than an error.
            if (result.Status == SingleExportStatus.Canceled ||
                (result.Status == SingleExportStatus.Failed && result.ErrorCode == ExportErrorCode.Cancel))
            {
                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Program_Export_Failed_Cancel"),
                    ResultType.Success);
            }
            else if (result.Status == SingleExportStatus.Failed)
            {
                ResultBox.Instance.ShowResult(
                    ExportFailureMessageHelper.Build(itemName, true, result.ErrorCode, result.Error, key => ResourceDictionaryManager.GetResource(key)),
                    ResultType.Error);
            }
        }

        // The export starts before the modal window opens. The finally awaits it after the window
        // closes, so its exceptions are observed.
        var exportTask = RunExportAsync();
        try
        {
            progressWindow.ShowDialog();
        }
        finally
        {
            await exportTask;
        }
    }
    #endregion

    #region  本地工程文件接口

    private string GetLastExportPath()
    {
        // Stored in the shared preference file under ConfigKey_LastProgramExportPath.
        var res = SharePreference
            .GetInstance("EvtavoSharePreference.json")
            .GetValue(ConfigKey_LastProgramExportPath);
        // An unset value or a folder that no longer exists falls back to the user's Desktop.
        if (string.IsNullOrEmpty(res) || !Directory.Exists(res))
            res = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        return res;
    }

    private void SaveLastExportPath(string path)
    {
        SharePreference
            .GetInstance("EvtavoSharePreference.json")
            .SetValue(ConfigKey_LastProgramExportPath, path);
    }

    #endregion  本地工程文件接口
    
    #region  U盘快捷播放

    private string _uDiskPlayUuid;
    private string _uDiskPlayName;

    private void UDiskPlay(string uuid, string name)
    {
        // The right-clicked schedule is stored in fields because the confirm command runs later
        // and only receives the window.
        _uDiskPlayUuid = uuid;
        _uDiskPlayName = name;
        var window = new UDiskPlayWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Program_UDiskPlay"),
            ConfirmCommand = UDiskPlayConfirmCommand,
            PlayPassword = GetPlayPassword()
        };
        
        window.ShowDialog();
    }

    private string GetPlayPassword()
    {
        // The USB window is prefilled with the selected device's password, or an empty string
        // without a device.
        return DeviceModel?.Password ?? string.Empty;
    }

    public ICommand UDiskPlayConfirmCommand
    {
        get
        {
            // The getter builds a new command on every access. The export targets the schedule
            // that was right-clicked for USB play, and the window stays open when the password is
            // empty.
            return new DelegateCommand<object>(res =>
            {
                if (res is UDiskPlayWindow window)
                {
                    // Play mode, copy mode, password and target folder are read from the window
                    // before it is closed.
                    var playmode = window.PlayMode;
                    var copymode = window.CopyMode;
                    var password = window.PlayPassword;
                    var path = window.SelectedPath;
                    // 设备密码为空时不导出,提示用户输入设备密码。
                    if (string.IsNullOrEmpty(password))
                    {
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("UDiskPlay_PleaseInputDevicePwd"),
                            ResultType.Error);
                        return;
                    }
                    // The window closes only after the password check passes, so an empty password
                    // keeps it open for correction.
                    window.Close();
                    // fire-and-forget：异常时主动落日志,避免 UnobservedTaskException。
                    _ = UDiskExportScheduleDataAsync(_uDiskPlayUuid, path, playmode, copymode, password, _uDiskPlayName)
                        .ContinueWith(
                            t => NLogHelper.LogWarn(LogModuleType.UDiskPlay,
                                $"[UDiskPlayExport] schedule export faulted: {t.Exception?.GetBaseException().Message}"),
                            TaskContinuationOptions.OnlyOnFaulted);
                }
            }, res => { return true; });
        }
    }

    private async Task UDiskExportScheduleDataAsync(
        string uuid,
        string selectedPath,
        bool playmode,
        bool copymode,
        string password,
        string scheduleName)
    {
        // A deleted schedule ends the flow silently.
        var scheduleData = NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(uuid);
        if (scheduleData == null)
            return;

        var cts = new CancellationTokenSource();
        // Resolved with the export result, or with null on cancel or error. Continuations run
        // asynchronously, so they do not execute inline on the thread that sets the result.
        var exportCompleted =
            new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var progressWindow = new ProgressWindow
        {
            WindowTitle = ResourceDictionaryManager.GetResource("Program_EditExport"),
            StaticText = UDiskPlayExportProgressHelper.PreparingStaticText,
            IsCancelButtonVisible = true
        };
        // The cancel button is bound to a confirmation showing the schedule's name, with the token
        // and exportCompleted passed in.
        UDiskPlayExportCancelHelper.BindCancelWithConfirmLoading(
            progressWindow,
            cts,
            exportCompleted,
            string.Format(
                ResourceDictionaryManager.GetResource("Schedule_Export_CancelConfirmTip"),
                scheduleData.Name),
            null);

        // Not awaited. The flow yields at once, so ShowDialog below opens while preparation
        // continues on the UI context.
        RunUDiskExportScheduleFlowAsync(
            scheduleData,
            DeviceModel,
            selectedPath,
            playmode,
            copymode,
            password,
            scheduleName,
            progressWindow,
            cts,
            exportCompleted);

        // Blocks until the flow closes the window, or until the cancel binding does.
        progressWindow.ShowDialog();
    }

    private async Task RunUDiskExportScheduleFlowAsync(
        ScheduleData scheduleData,
        DeviceModel? deviceModel,
        string selectedPath,
        bool playmode,
        bool copymode,
        string password,
        string scheduleName,
        ProgressWindow progressWindow,
        CancellationTokenSource cts,
        TaskCompletionSource<bool?> exportCompleted)
    {
        try
        {
            // Returns control to the caller, so the progress window can open before the playlist
            // lookup runs.
            await Task.Yield();

            // If the playlist lookup fails or yields null, the preprocessing check receives an
            // empty list.
            List<PlayListData>? probePlaylists = new List<PlayListData>();
            List<PlayListData>? playlists = null;
            if (NormalSingleton<ScheduleListService>.Instance.GetPlaylistByScheduleModel(scheduleData, DeviceModel,
                    out playlists) && playlists != null)
            {
                probePlaylists = playlists;
            }

            // Each cancellation checkpoint resolves exportCompleted with null and returns without
            // closing the window here.
            if (cts.IsCancellationRequested)
            {
                exportCompleted.TrySetResult(null);
                return;
            }

            // The preprocessing check runs on the background queue. ConfigureAwait(true) resumes
            // on the UI context, so progressWindow can be updated directly afterwards.
            var preprocessNeed = await BackgroundTaskQueue.Instance.RunAsync(
                _ => ScheduleExportBLL.EvaluateUDiskPreprocessNeed(probePlaylists, deviceModel),
                TaskPriority.Normal, cts.Token).ConfigureAwait(true);

            if (cts.IsCancellationRequested)
            {
                exportCompleted.TrySetResult(null);
                return;
            }

            // A null evaluation is treated as needing preprocessing, which selects the helper's
            // fuller set of progress steps.
            var needsPreprocess = preprocessNeed == null || preprocessNeed.NeedsPreprocess;
            var progressHelper = new UDiskPlayExportProgressHelper(needsPreprocess);

            progressWindow.StaticText = progressHelper.InitialStaticText;

            // Progress reports from the export thread are marshalled to the UI thread before the
            // helper updates the window.
            Action<ProgressStatus, int, string> updateProgress = (taskStatus, progress, errorMsg) =>
                UiDispatcherProvider.Invoke(() => progressHelper.Apply(progressWindow, taskStatus, progress, errorMsg));

            // The export runs on a worker, and the completion callback always runs, on the UI
            // dispatcher at Normal priority.
            TaskAsyncHelper.RunWithParamAlwaysCallback(
                param =>
                {
                    var success = ScheduleExportBLL.ExportSchedule(
                        scheduleData,
                        deviceModel,
                        selectedPath,
                        true,
                        param,
                        cts.Token,
                        resetCommandFile: false);
                    if (success)
                    {
                        // The play settings are written to the exported command file only after
                        // the export succeeded.
                        ScheduleExportBLL.SetUDiskPlayCommandFile(
                            Path.Combine(ImportExportShared.GetExportPath(selectedPath), "command.json"),
                            playmode, copymode, password);
                    }

                    return success;
                },
                updateProgress,
                result =>
                {
                    // The result is published before the cancel check, so anything awaiting
                    // exportCompleted finishes even when the user cancelled.
                    exportCompleted.TrySetResult(result);
                    // 用户取消时不再关闭窗口或提示
                    if (cts.IsCancellationRequested)
                        return;
                    progressWindow.Close();
                    // Play mode takes precedence over copy mode for the tracking text. With
                    // neither set, the text is empty.
                    var uDiskMode = playmode ? "即插即播" : copymode ? "拷贝播放" : "";
                    TrackScheduleOperation(SuperProgramOperationType.UDiskPlay, scheduleName, result, result ? "" : "U盘播放失败", uDiskMode);
                    if (result)
                    {
                        ResultBox.Instance.ShowResult(
                            ResourceDictionaryManager.GetResource("Program_Export_SuccessTip"),
                            ResultType.Success);
                    }
                }, true, DispatcherPriority.Normal,
                cts);
        }
        catch (OperationCanceledException)
        {
            // 取消时把 exportCompleted 收口,避免 stale task。
            exportCompleted.TrySetResult(null);
        }
        catch (Exception ex)
        {
            // Any other error is logged, exportCompleted resolves with null and the window is
            // closed if still open, so the modal dialog cannot stay up.
            NLogHelper.LogError(LogModuleType.UDiskPlay,
                $"[UDiskPlayExport] schedule prepare flow faulted uuid={scheduleData.Uuid}: {ex.Message}", ex);
            exportCompleted.TrySetResult(null);
            UDiskPlayExportCancelHelper.CloseProgressIfOpen(progressWindow);
        }
    }
    #endregion

    #region 节目列表底部按钮

    #region 删除节目

    public ICommand DeleteCommand
    {
        get
        {
            // A new command is built on each access. It needs a current selection and then deletes
            // every ticked schedule.
            return new DelegateCommand<object>(res =>
            {
                if (SelectedSchedule == null)
                    return;

                DeleteSelectedProgramModels();
            }, res => { return true; });
        }
    }

    private void DeleteSelectedProgramModels()
    {
        // Ticked items are taken from the master list, so rows ticked in a tab that is not shown
        // are included.
        var selectedProgramModels = _allScheduleModel.Where(x => x.IsSelected == true).ToList();
        if (selectedProgramModels.Count == 0)
            return;
        // 存在非空排期时需先确认
        if (selectedProgramModels.Exists(r => !NormalSingleton<ScheduleListService>.Instance.CheckScheduleIsNull(r.Uuid)))
        {
            // A confirmation is needed only when at least one ticked schedule is not empty
            // according to the service. All-empty selections are deleted directly.
            DialogWindow dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Warn);
                dialogBoxViewModel.Content = ResourceDictionaryManager.GetResource("Schedule_DeleteTip3");
                // For a single item the generic text is replaced by one that names the schedule in
                // quotes.
                if (selectedProgramModels.Count == 1)
                {
                    dialogBoxViewModel.Content = string.Format(
                        ResourceDictionaryManager.GetResource("Schedule_DeleteTip1") ?? "",
                        "\"" + selectedProgramModels[0].Name + "\"");
                }

                dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("Schedule_DeleteTip2");
                dialogBoxViewModel.TipsVisibility = Visibility.Visible;
                dialogBoxViewModel.ConfirmCallback = () => { DeleteNoCheck(selectedProgramModels); };
                dialogWindow.ShowDialog();
            }
        }
        else
        {
            DeleteNoCheck(selectedProgramModels);
        }
    }
    /// <summary>
    /// 不做检查删除所有传入的schedule
    /// </summary>
    /// <param name="items"></param>
    private void DeleteNoCheck(List<ScheduleModel> items)
    {
        // A schedule that fails to delete keeps its item, and success is reported only when all
        // were deleted. The master list loses the item before the tab lists are rebuilt from it.
        var allDeleted = true;
        foreach (var scheduleModel in items)
        {
            // A schedule that fails to delete shows a warning, and the loop continues with the
            // next one.
            if (!NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(scheduleModel.Uuid))
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"), ResultType.Warn);
                allDeleted = false;
                continue;
            }
            // Removes the item from the bound and master lists and may reselect. The tab snapshots
            // are then rebuilt after each removal.
            PostDeletionProcessingOfSchedules(scheduleModel.Uuid);
            FilterSchedules();
        }

        if (allDeleted)
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                ResultType.Success);
        
    }

    /// <summary>
    /// 删除排期
    /// </summary>
    /// <param name="uuid"></param>
    /// <param name="name"></param>
    public void DeleteScheduleData(string uuid, string name)
    {
        // An empty schedule is deleted immediately. Others need the confirmation dialog below.
        // Both paths track the delete and report the outcome the same way.
        if (NormalSingleton<ScheduleListService>.Instance.CheckScheduleIsNull(uuid))
        {
            var isDeleteSuccess = NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(uuid);
            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);

            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Delete, () => TrackingPointBuilder.BuildDeleteScheduleProperties(
                terminalType,
                _deviceModel?.Sn ?? "",
                name,
                isDeleteSuccess,
                isDeleteSuccess ? "" : "删除排期失败"
            ));
            if (isDeleteSuccess)
            {
                PostDeletionProcessingOfSchedules(uuid);
                FilterSchedules();
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                    ResultType.Success);
            }
            else
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"),
                    ResultType.Error);
            }
        }
        else
        {
            // Shows the schedule's name in quotes. Deletion and tracking happen only in the
            // confirm callback.
            DialogWindow dialogWindow = new DialogWindow(true);
            if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
            {
                dialogBoxViewModel.SetDialogType(DialogType.Warn);
                dialogBoxViewModel.Content = string.Format(
                    ResourceDictionaryManager.GetResource("Schedule_DeleteTip1") ?? "",
                    "\"" + name + "\"");
                dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("Schedule_DeleteTip2");
                dialogBoxViewModel.TipsVisibility = Visibility.Visible;
                dialogBoxViewModel.ConfirmCallback = () =>
                {
                    var isDeleteSuccess = NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(uuid);
                    var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);

                    TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.Delete, () => TrackingPointBuilder.BuildDeleteScheduleProperties(
                        terminalType,
                        _deviceModel?.Sn ?? "",
                        name,
                        isDeleteSuccess,
                        isDeleteSuccess ? "" : "删除排期失败"
                    ));
                    if (isDeleteSuccess)
                    {
                        PostDeletionProcessingOfSchedules(uuid);
                        FilterSchedules();
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteSuccess"),
                            ResultType.Success);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Common_DeleteFailed"),
                            ResultType.Error);
                    }
                };
                dialogWindow.ShowDialog();
            }
        }
    }

    /// <summary>
    /// 批量删除 ViewModel 显示的节目列表中显示的节目
    /// </summary>
    public void DeleteSchedules()
    {
        if (ScheduleLists == null || ScheduleLists.Count == 0)
            return;

        // Ticked rows are taken from the bound list only, unlike DeleteSelectedProgramModels,
        // which uses the master list.
        var selectedProgramModels =
            ScheduleLists.ToList().ToList().FindAll(r => r.IsSelected == true);
        if (selectedProgramModels == null || selectedProgramModels.Count == 0)
            return;

        // The uuids are captured before the dialog, so confirming deletes what was ticked at click
        // time even if the selection changes while the dialog is open.
        var uuids = selectedProgramModels.Select(r => r.Uuid).ToList();

        DialogWindow dialogWindow = new DialogWindow(true);
        if (dialogWindow.DataContext is DialogBoxViewModel dialogBoxViewModel)
        {
            dialogBoxViewModel.SetDialogType(DialogType.Warn);
            dialogBoxViewModel.Content = ResourceDictionaryManager.GetResource("Program_DeleteTip3");
            dialogBoxViewModel.ContentTip = ResourceDictionaryManager.GetResource("Program_DeleteTip2");
            dialogBoxViewModel.TipsVisibility = Visibility.Visible;
            dialogBoxViewModel.ConfirmCallback = () =>
            {
                // Items whose delete fails stay in the lists.
                foreach (var uuid in uuids)
                {
                    if(NormalSingleton<ScheduleListService>.Instance.DeleteScheduleData(uuid))
                    {
                        PostDeletionProcessingOfSchedules(uuid);
                    }
                }

                // The tab snapshots are rebuilt once after the whole batch.
                FilterSchedules();
                // 如果没有选中的排期或选中的排期已被删除，重新加载排期模块
                if (SelectedSchedule == null ||
                    !_allScheduleModel.Exists(x => x.Uuid == SelectedSchedule?.Uuid))
                {
                    RefreshInterfaceDisplay();
                }

                // 删除后列表中无可见排期时显示无结果提示
                IsShowSearchNoneText = ScheduleLists?.Count(x => x.Visibility == Visibility.Visible) == 0;

                ResultBox.Instance.ShowResult(
                    ResourceDictionaryManager.GetResource("Common_DeleteSuccess"), ResultType.Success);
            };
            dialogWindow.ShowDialog();
        }
    }

    public bool CheckIsMultiSelected(string uuid)
    {
        // Returns true when the uuid is one of the ticked rows in the bound list. It does not
        // check how many are ticked; callers test IsMultiSelect first.
        if (ScheduleLists == null || ScheduleLists.Count == 0)
            return false;

        var selectedProgramModels =
            ScheduleLists.ToList().ToList().FindAll(r => r.IsSelected == true);

        if (selectedProgramModels == null || selectedProgramModels.Count == 0)
            return false;

        // Example: rows A and B ticked and the right click on B gives true. A right click on an
        // unticked C gives false.
        if (selectedProgramModels.Exists(r => r.Uuid == uuid))
            return true;

        return false;
    }

    /// <summary>
    /// 删除排期完毕的处理
    /// </summary>
    /// <param name="uuid">删除的排期的对象标识</param>
    private void PostDeletionProcessingOfSchedules(string uuid)
    {
        // Removing a uuid that is not in the bound list passes null to Remove, which finds nothing
        // and leaves the list as it is.
        ScheduleLists?.Remove(ScheduleLists.FirstOrDefault(x => x.Uuid == uuid));
        _allScheduleModel.RemoveAll(x => x.Uuid == uuid);

        // The first row is selected only when nothing was selected or the deleted item was the
        // selection. Otherwise the current selection is kept.
        RefreshInterfaceDisplay(SelectedSchedule == null || SelectedSchedule.Uuid == uuid);

    }

    #endregion 删除节目


    #region 新建节目

    private ICommand _loadedCommand;

    public ICommand LoadedCommand
    {
        get
        {
            return _loadedCommand ?? (_loadedCommand =
                new DelegateCommand<object>(Loaded, arg => { return true; }));
        }
    }


    public void Loaded(object obj)
    {
        // A full reload from the database, then the edit page of whatever ended up selected.
        LoadScheduleListFromDB();
        if (SelectedSchedule == null)
            return;
        LoadEditPageAction?.Invoke(
            NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(SelectedSchedule.Uuid));
    }

    #endregion 加载播放区数据

    #region 添加排期  

    private ICommand _addScheduleDataCommand;

    public ICommand AddScheduleDataCommand
    {
        get
        {
            return _addScheduleDataCommand ?? (_addScheduleDataCommand =
                new DelegateCommand<object>(AddScheduleData, arg => { return true; }));
        }
    }


    public void AddScheduleData(object obj)
    {
        // The add button is disabled for one second so that quick repeated clicks do not create
        // several schedules. It is re-enabled on the UI thread.
        AddButtonIsEnable = false;
        Task.Run(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(1));
            TaskAsyncHelper.ToUiDispatcher(() => { AddButtonIsEnable = true; });
        });

        // 优先用 _deviceModel 的分辨率，设备未就绪时 fallback 到默认分辨率（1920x1080），
        // 由 _pendingDevicePatchScheduleUuids 在设备就绪后补写矫正。
        var w = _deviceModel?.Width ?? FallbackScheduleWidth;
        var h = _deviceModel?.Height ?? FallbackScheduleHeight;
        // Example: with no device the schedule is created at 1920x1080 and queued below for the
        // resolution patch.
        if (NormalSingleton<ScheduleListService>.Instance.CreateDefaultScheduleData(
                w, h, out var scheduleData))
        {
            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);

            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.CreateNew,
                () => TrackingPointBuilder.BuildNewScheduleProperties(
                    terminalType,
                    _deviceModel?.Sn ?? "",
                    scheduleData.Name,
                    true));


            var programModel = new ScheduleModel(scheduleData.Uuid,
                scheduleData.Name, (int)scheduleData.Width, (int)scheduleData.Height, scheduleData.DesktopCreateTime, scheduleData.DesktopUpdateTime)
            {
                DesktopUpdateTime = scheduleData.DesktopUpdateTime,
                RightButtonAction = RightButton,
                RenameSaveAction = RenameScheduleName,
            };
            // Without a device the new schedule counts as current resolution, matching the
            // fallback size it is queued to be patched from.
            programModel.IsOther = _deviceModel != null &&
                                   (scheduleData.Width != _deviceModel.Width ||
                                    scheduleData.Height != _deviceModel.Height);
            // The new row opens in inline edit mode, with its default name stored so a rejected
            // rename can restore it.
            programModel.IsEdit = true;
            _renamePlayListName = programModel.Name;
            _renameProgramModel = programModel;
            ScheduleLists?.Insert(0, programModel);
            _allScheduleModel.Insert(0, programModel);
            FilterSchedules();
            // Clearing goes through the property, so the filter runs and every row becomes visible
            // again.
            ClearSearch();
            IsShowCurrentSchedule = true;
            // A null uuid selects ScheduleLists[0], which is the new schedule just inserted at the
            // top of the bound list.
            RefreshInterfaceDisplay();

            // 设备未到达则排队,等设备就绪后再补写分辨率。
            if (_deviceModel == null)
                _pendingDevicePatchScheduleUuids.Add(scheduleData.Uuid);
        }
        else
        {
            var terminalType = OperationTypeConverter.ToTerminalTypeString(TerminalType.novalite);
            // The create call failed, so a timestamped name is built only for the tracking event.
            var scheduleName = ResourceDictionaryManager.GetResource("Schedule_New") +
                DateTime.Now.ToString("yyyyMMddHHmmss");

            TrackingPointManager.Instance.TryTrackSuperProgram(SuperProgramOperationType.CreateNew,
                () => TrackingPointBuilder.BuildNewScheduleProperties(
                    terminalType,
                    _deviceModel?.Sn ?? "",
                    scheduleName,
                    false,
                    "创建排期失败"));
            ResultBox.Instance.ShowResult(
                ResourceDictionaryManager.GetResource("CloudServer_AddFail"), ResultType.Error);
        }
    }

    #endregion 添加排期

    #region 发布排期

    private ICommand _publishScheduleCommand;

    /// <summary>
    /// 发布列表项（ScheduleModel）的排期到设备树选中的设备
    /// </summary>
    public ICommand PublishScheduleCommand
    {
        get
        {
            return _publishScheduleCommand ?? (_publishScheduleCommand =
                new DelegateCommand<object>(PublishSchedule, arg => { return true; }));
        }
    }

    /// <summary>
    /// 本列表发起的发布任务组
    /// </summary>
    private readonly HashSet<string> _publishTransactionIds = new HashSet<string>();

    private void PublishSchedule(object obj)
    {
        if (obj is not ScheduleModel model)
            return;
        // Each publish gets its own transaction id, so status messages can be matched to publishes
        // started from this list.
        var transactionId = Guid.NewGuid().ToString();
        _publishTransactionIds.Add(transactionId);
        // The target is the device selected in the tree. If the start call returns false, the id
        // is forgotten and the user is asked to select a screen.
        if (!Brireria.Core.Program.Publish.Publish.StartPublishSchedule(SelectedTreeItemModel?.DeviceModel,
                NormalSingleton<ScheduleListService>.Instance.GetScheduleDataByUuid(model.Uuid), transactionId))
        {
            _publishTransactionIds.Remove(transactionId);
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("BatchPublish_PleaseSelectScreen"), ResultType.Warn);
        }
    }

    /// <summary>
    /// 本列表发起的发布任务结束时提示结果：成功，或任务的出错信息
    /// </summary>
    private void OnTaskCenter_TaskStatusChanged(object? sender, MessageEventArgs message)
    {
        // Messages for transactions this list did not start are ignored.
        if (message.Data is not TaskMetadata task || !_publishTransactionIds.Contains(task.TransactionId))
            return;
        // Only Completed and Failed end the wait and remove the id. Any other status returns early
        // and keeps waiting for a final one.
        if (task.TaskStatus == CustomTaskStatus.Completed)
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("TaskCenter_PublishSuccess_Static"), ResultType.Success);
        else if (task.TaskStatus == CustomTaskStatus.Failed)
            ResultBox.Instance.ShowResult(task.Message, ResultType.Error);
        else
            return;
        _publishTransactionIds.Remove(task.TransactionId);
    }

    #endregion 发布排期

    #endregion 节目列表底部按钮

   
}
