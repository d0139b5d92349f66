/*
 * Fetches one device's operation or alarm log page by page into the current tab's list, adding
 * each later page to the end. Choosing a device, switching tab, the refresh command and page load
 * all call RefreshSelectedDeviceIfCanLoad, which clears that list and asks for page 1. Load-more
 * asks for the page after the last one that arrived. Replies are posted to the UI thread and
 * applied only if _revision has not moved since the request.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Model.Device;
using brireria.Core.Device;
using brireria.Core.Device.Control.Log;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.DeviceOperationLog
{
    /// <summary>
    /// 一台设备（或分组中选中的一台）的操作日志与告警日志，经设备的日志接口分页读取，新的在前。
    /// 页签 0 为操作日志，1 为告警日志。
    /// </summary>
    public class DeviceOperationLogBaseViewModel : LifecycleViewModelBase
    {
        public const int PageSize = 50;

        private TreeDeviceItemModel _selectDeviceModel;
        private int _selectedTabIndex;
        private bool _isGroup;
        private bool _isLoading;
        private bool _isError;
        private bool _hasMore;
        /// <summary>
        /// Number of the last page that arrived successfully. A refresh does not reset it; only the
        /// arrival of page 1 sets it back to 1.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Request generation. Refresh, each load and unload all increase it, and each reply
        /// carries the value taken when its request was sent, so only the reply to the newest
        /// request is applied.
        /// </summary>
        private long _revision;

        public DeviceOperationLogBaseViewModel()
        {
            RefreshCommand = new DelegateCommand<object>(_ => RefreshSelectedDeviceIfCanLoad());
            // Asks for the page after the last one loaded. A request still in flight is
            // superseded, because Load moves _revision.
            LoadMoreCommand = new DelegateCommand<object>(_ => Load(_page + 1));
        }

        public ICommand RefreshCommand { get; }

        public ICommand LoadMoreCommand { get; }

        /// <summary>
        /// 可选的设备（分组时为分组中的设备）
        /// </summary>
        public ObservableCollection<TreeDeviceItemModel> DeviceList { get; } = new ObservableCollection<TreeDeviceItemModel>();

        public ObservableCollection<DeviceLogLine> OperationLogList { get; } = new ObservableCollection<DeviceLogLine>();

        public ObservableCollection<DeviceLogLine> AlarmLogList { get; } = new ObservableCollection<DeviceLogLine>();

        public TreeDeviceItemModel SelectDeviceModel
        {
            get => _selectDeviceModel;
            set
            {
                if (SetProperty(ref _selectDeviceModel, value))
                {
                    RefreshSelectedDeviceIfCanLoad();
                }
            }
        }

        public int SelectedTabIndex
        {
            get => _selectedTabIndex;
            set
            {
                if (SetProperty(ref _selectedTabIndex, value))
                {
                    RefreshSelectedDeviceIfCanLoad();
                }
            }
        }

        /// <summary>
        /// 从分组进入：显示设备选择
        /// </summary>
        public bool IsGroup
        {
            get => _isGroup;
            set => SetProperty(ref _isGroup, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        public bool HasMore
        {
            get => _hasMore;
            set => SetProperty(ref _hasMore, value);
        }

        /// <summary>
        /// Any tab index other than 1 selects the operation log.
        /// </summary>
        private ObservableCollection<DeviceLogLine> CurrentList => SelectedTabIndex == 1 ? AlarmLogList : OperationLogList;

        public override void OnLoaded()
        {
            base.OnLoaded();
            // Refreshing here picks up a device and tab chosen before the page was shown, because
            // the setters' refresh loads nothing while IsLoaded is false.
            RefreshSelectedDeviceIfCanLoad();
        }

        public override void OnUnLoad()
        {
            // 卸载后到达的结果丢弃
            _revision++;
            base.OnUnLoad();
        }

        /// <summary>
        /// 页面已加载且选中的设备在线时，从第一页重读当前页签的日志
        /// </summary>
        public void RefreshSelectedDeviceIfCanLoad()
        {
            // Moving the revision first also drops a pending reply when the device is offline and
            // nothing new is requested.
            _revision++;
            // Only the current tab's list is cleared. The other tab keeps its lines until it is
            // selected, and selecting it refreshes it too.
            CurrentList.Clear();
            HasMore = false;
            IsError = false;
            if (IsLoaded && SelectDeviceModel?.Status == DeviceStatus.Online)
            {
                Load(1);
            }
        }

        private void Load(int page)
        {
            var device = SelectDeviceModel?.DeviceModel;
            if (device == null || !IsLoaded)
            {
                return;
            }

            long revision = ++_revision;
            // The target list is captured now, so the reply fills the list of the tab that made
            // the request.
            var list = CurrentList;
            var repository = new DeviceControlRepositories(device).DeviceLogRepository;
            // The reply is posted to the UI dispatcher before it touches the bound collections and
            // flags.
            Action<ResultData<DeviceLogPage>> onResult = result => UiDispatcherProvider.Post(() => OnLoaded(result, revision, page, list));
            IsLoading = true;
            if (SelectedTabIndex == 1)
            {
                repository.GetAlarmLog(page, PageSize, onResult);
            }
            else
            {
                repository.GetOperationLog(page, PageSize, onResult);
            }
        }

        private void OnLoaded(ResultData<DeviceLogPage> result, long revision, int page, ObservableCollection<DeviceLogLine> list)
        {
            // A stale reply is dropped, and IsLoading stays as the newer request set it.
            if (revision != _revision)
            {
                return;
            }

            IsLoading = false;
            // A null result, a failed one, or one with no data all count as failure.
            if (result is not { IsSuccess: true } || result.Data == null)
            {
                NLogHelper.LogWarn(LogModuleType.Device, $"{SelectDeviceModel?.SN} 读取日志失败 {result?.Code} {result?.Message}");
                // The error state shows only when page 1 fails. A failed later page keeps the
                // lines already shown and leaves HasMore unchanged, so load-more can be tried
                // again.
                IsError = page == 1;
                return;
            }

            // _page moves only on success, so after a failed page 3, load-more asks for page 3
            // again.
            _page = page;
            foreach (var line in result.Data.Logs)
            {
                list.Add(line);
            }

            // Total is the device's full count. With 120 lines, two pages of 50 give 100 < 120 and
            // HasMore is true; the last 20 make 120 and HasMore becomes false.
            HasMore = list.Count < result.Data.Total;
        }
    }
}
