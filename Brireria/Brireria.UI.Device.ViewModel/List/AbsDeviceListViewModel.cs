/*
 * Keeps a device tree bound to the view, counts its devices by status, and turns plain, Ctrl and
 * Shift clicks into a single or multi device selection. Discovery results come in through
 * SearchDevicesHandle, are merged into one UI-thread refresh, filtered in place by search text and
 * status filter, bound as TreeViewItems and counted, and each counter assignment publishes its
 * value through MessageCenter. Selection changes raise MainPageSelectionChanged and publish
 * SelectDeviceTreeItem: single selections after a 50 ms debounce, multi selections at once, with a
 * version counter dropping stale single publishes. Batch commands work on a snapshot of
 * SelectedDevices filtered by status.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Log;
using Brireria.Bll.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.TrackingPoint.Models.Properties;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Component.Menus;
using Brireria.UI.Common.View;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.Models;
using Microsoft.Practices.Composite.Presentation.Commands;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Base.MessageCenter;
using System.Windows.Threading;
using Config;

namespace Brireria.UI.Device.ViewModel.List
{
    /// <summary>
    /// Subclasses supply group creation, the duplicate-name check, the single device context menu
    /// and the add device action; this base owns binding, filtering, counting and the whole
    /// selection model, and exposes the batch handlers and CreateBatchContextMenu as virtual hooks.
    /// </summary>
    public abstract class AbsDeviceListViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Payload for MainPageSelectionChanged: SelectedItem is the clicked item, or null when the
        /// selection comes from the multi selection list or is cleared; SelectedDevices holds one
        /// device for a single device click, a copy of the multi selection for Ctrl or Shift edits,
        /// and is empty for a group or a cleared selection.
        /// </summary>
        public sealed class DeviceSelectionChangedEventArgs : EventArgs
        {
            public DeviceSelectionChangedEventArgs(TreeItemModel selectedItem, IReadOnlyList<TreeDeviceItemModel> selectedDevices)
            {
                SelectedItem = selectedItem;
                SelectedDevices = selectedDevices;
            }

            public TreeItemModel SelectedItem { get; }

            public IReadOnlyList<TreeDeviceItemModel> SelectedDevices { get; }
        }

        /// <summary>
        /// Raised synchronously on the caller's thread for single clicks, multi selection edits and
        /// clears; the device list passed each time is built at the moment of raising, so keeping
        /// it does not track later selection changes.
        /// </summary>
        public event EventHandler<DeviceSelectionChangedEventArgs> MainPageSelectionChanged;

        /// <summary>
        /// Bumped by every multi selection publish; a debounced single selection captures the value
        /// when it is queued and is dropped if the value has moved by the time it runs. Read with
        /// Volatile and incremented with Interlocked.
        /// </summary>
        private long _selectDevicePublishVersion;

        /// <summary>
        /// One service instance shared with subclasses; group add and remove, device deletion,
        /// batch logout and the persistence flush all go through it.
        /// </summary>
        protected readonly DeviceListService _deviceListService = DeviceListService.Instance;
        /// <summary>
        /// Becomes true once the remembered selection from the preference file has been found
        /// during a tree refresh; while it is true, later refreshes stop trying to restore it.
        /// </summary>
        protected bool IsSetDefaultSelectDevice;

        /// <summary>
        /// 1 while a RunPendingTreeRefreshOnUiThread call is queued, so repeated
        /// ScheduleTreeRefresh calls queue only one.
        /// </summary>
        private int _isTreeRefreshScheduled;
        /// <summary>
        /// 1 while the refresh loop is executing; a refresh that starts while it is set re-queues
        /// itself instead of running inside the first one.
        /// </summary>
        private int _isTreeRefreshRunning;
        /// <summary>
        /// 1 whenever new discovery data or a blocked refresh needs another pass; the refresh loop
        /// keeps making passes while it finds this set.
        /// </summary>
        private int _treeRefreshDirty;
        /// <summary>
        /// After each discovery refresh this is the same object as _searchTreeViewItems, but the
        /// group add and remove callbacks assign the service's returned tree to it directly.
        /// </summary>
        private TreeGroupItemModel _treeViewItems;
        private bool _hasTreeViewItems;
        /// <summary>
        /// Latest full tree from discovery. Filtering only toggles IsVisible on its nodes, so this
        /// one object is both the unfiltered source and the filtered tree that gets bound.
        /// </summary>
        private TreeGroupItemModel _searchTreeViewItems;
        /// <summary>
        /// True after a refresh that had a search text or a non-All filter; it forces one extra
        /// filtering pass after the filter is cleared so hidden nodes become visible again.
        /// </summary>
        private bool _filterActive;
        private readonly ActionDebouncer<object> _searchTextChangedDebouncer = new ActionDebouncer<object>(TimeSpan.Zero, null);
        /// <summary>
        /// Merges single selection publishes arriving within 50 ms;
        /// PublishMultiSelectDeviceTreeItemMessage clears it so a queued single publish does not
        /// follow a multi publish.
        /// </summary>
        private readonly ActionDebouncer<object> _selectDeviceMessageDebouncer = new ActionDebouncer<object>(TimeSpan.FromMilliseconds(50), null);
        /// <summary>
        /// Upper bound handed to FlushPendingDevicePersistAsync when leaving device mode.
        /// </summary>
        private static readonly TimeSpan PendingDevicePersistFlushTimeout = TimeSpan.FromMilliseconds(500);
        private string _searchText;
        /// <summary>
        /// Static, so shared by every instance of every subclass: the last item passed to
        /// OnItemSelected, watched by the static CalculateDeviceStats for status changes.
        /// </summary>
        private static TreeItemModel _selectedDevice;
        /// <summary>
        /// Status of _selectedDevice when it was selected or when its last change was reported;
        /// CalculateDeviceStats compares against it and updates it after publishing
        /// DeviceStateChanged.
        /// </summary>
        private static DeviceStatus? _selectedDeviceStatue;

        /// <summary>
        /// 上一次选中的设备项（用于Shift范围选择）
        /// </summary>
        private TreeItemModel _lastClickedItem;

        /// <summary>
        /// Shift 连续操作的起始锚点（仅在连续 Shift 操作中固定）
        /// </summary>
        private TreeItemModel _shiftStartAnchor;

        /// <summary>
        /// Ctrl 连续操作的起始锚点（仅在连续 Ctrl 操作中固定）
        /// </summary>
        private TreeItemModel _ctrlStartAnchor;

        /// <summary>
        /// 当前选中的组（用于按住Ctrl时的组选中操作）
        /// </summary>
        private TreeGroupItemModel _currentSelectedGroup;
        /// <summary>
        /// Mirror of SelectedDevices for constant-time membership tests; every add and remove in
        /// this class touches both, so they hold the same devices.
        /// </summary>
        private HashSet<TreeDeviceItemModel> _selectedDevicesSet;

        /// <summary>
        /// 批量更新标志：防止在批量操作时触发PropertyChanged
        /// </summary>
        private bool _isBatchUpdating;

        #region 属性 （状态数据）

        /// <summary>
        /// 树形设备列表。根节点，绑定源数据
        /// </summary>
        public TreeGroupItemModel TreeViewItems
        {
            get => _treeViewItems;
            set => SetProperty(ref _treeViewItems, value);
        }

        /// <summary>
        /// 是否正在搜索（缓存第一次加载数据）
        /// </summary>
        private bool _isSearching = true;

        /// <summary>
        /// 当前筛选类型：全部/在线/离线
        /// </summary>
        private DeviceFilterType _currentFilterType = DeviceFilterType.All;

        /// <summary>
        /// 是否正在搜索
        /// </summary>
        public bool IsSearching
        {
            get => _isSearching;
            set => SetProperty(ref _isSearching, value);
        }

        /// <summary>
        /// Tree根节点 DataContext 对象是否存在
        /// </summary>
        public bool HasTreeViewItems
        {
            get => _hasTreeViewItems;
            set => SetProperty(ref _hasTreeViewItems, value);
        }

        #endregion

        #region 搜索与筛选

        /// <summary>
        /// 搜索关键字
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // The refresh below is queued only when SetProperty reports a changed value;
                // SearchDevices writes the field directly and bypasses this path.
                if(SetProperty(ref _searchText, value))
                {
                    // The work is posted to the UI dispatcher at Background priority and then
                    // passed through the zero-delay debouncer, so the setter itself returns
                    // without refreshing the tree.
                    TaskAsyncHelper.ToUiDispatcher(()=>
                    {
                        _searchTextChangedDebouncer.Debounce((_,resquestBack) =>
                        {
                            // Tracking is sent only for non-blank text, so clearing the box
                            // refreshes the tree without reporting a search.
                            if (!string.IsNullOrWhiteSpace(_searchText))
                            {
                                TrackingPointManager.Instance.TryTrackScreenGroup(ScreenGroupOperationType.InputDeviceSearch, ()=>TrackingPointBuilder.BuildScreenGroupProperties(ScreenGroupOperationType.InputDeviceSearch, _searchText, ""));
                            }
                                
                            // Reads the _searchText field when the action runs, not a value
                            // captured by the setter, so the latest text is the one filtered on.
                            UpdateTreeViewItemsToView();
                            // The callback handed in by the debouncer is invoked after the refresh
                            // finishes.
                            resquestBack?.Invoke();
                        },null, false);
                       
                    }, true, DispatcherPriority.Background);
                }
            }
        }

        #endregion

        #region 多选属性

        public ObservableCollection<TreeDeviceItemModel> SelectedDevices { get; }

        /// <summary>
        /// Zero when the collection is null; IsMultiSelectMode needs two or more devices, so a
        /// single selected device is not multi mode.
        /// </summary>
        public int SelectedDeviceCount => SelectedDevices?.Count ?? 0;
        public bool IsMultiSelectMode => SelectedDeviceCount > 1;

        public ICommand SelectAllDevicesCommand { get; }
        public ICommand ClearSelectionCommand { get; }

        #endregion

        #region 设备统计

        /// <summary>
        /// 全部设备数量
        /// </summary>
        private int _allCount;

        /// <summary>
        /// 设备全部数量
        /// </summary>
        public int AllCount
        {
            get => _allCount;
            set
            {
                // The result of SetProperty is ignored, so the message below is published on every
                // assignment even when the count did not change, and every refresh assigns all
                // four counters.
                SetProperty(ref _allCount, value);
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    // Subscribers listen for the key DeviceStateChanged_AllCount with the int
                    // count as payload; the publish is posted to the UI dispatcher at Normal
                    // priority and delivered at DataBind priority.
                    MessageCenter.Instance.Publish(this,
                        new MessageEventArgs("DeviceStateChanged_AllCount", value),
                        System.Windows.Threading.DispatcherPriority.DataBind);
                }, false, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// 在线已登录设备数量
        /// </summary>
        private int _onlineLoggedCount;

        /// <summary>
        /// 已登录设备数量
        /// </summary>
        public int OnlineLoggedCount
        {
            get => _onlineLoggedCount;
            set
            {
                // Same pattern as AllCount under DeviceStateChanged_OnlineLoggedCount; the value
                // is the number of devices whose status is Busy.
                SetProperty(ref _onlineLoggedCount, value);
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    MessageCenter.Instance.Publish(this,
                        new MessageEventArgs("DeviceStateChanged_OnlineLoggedCount", value),
                        System.Windows.Threading.DispatcherPriority.DataBind);
                }, false, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// 在线未登录设备数量
        /// </summary>
        private int _onlineNotLoggedCount;

        /// <summary>
        /// 在线未登录设备数量
        /// </summary>
        public int OnlineNotLoggedCount
        {
            get => _onlineNotLoggedCount;
            set
            {
                // Same pattern under DeviceStateChanged_OnlineNotLoggedCount; the value is the
                // number of devices whose status is Idle.
                SetProperty(ref _onlineNotLoggedCount, value);
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    MessageCenter.Instance.Publish(this,
                        new MessageEventArgs("DeviceStateChanged_OnlineNotLoggedCount", value),
                        System.Windows.Threading.DispatcherPriority.DataBind);
                }, false, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// 离线设备数量
        /// </summary>
        private int _offlineCount;

        /// <summary>
        /// 离线设备数量
        /// </summary>
        public int OfflineCount
        {
            get => _offlineCount;
            set
            {
                // Same pattern under DeviceStateChanged_OfflineCount; the value is the number of
                // devices whose status is Offline.
                SetProperty(ref _offlineCount, value);
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    MessageCenter.Instance.Publish(this,
                        new MessageEventArgs("DeviceStateChanged_OfflineCount", value),
                        System.Windows.Threading.DispatcherPriority.DataBind);
                }, false, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        #endregion

        #region 右侧菜单选项

        /// <summary>
        /// 设备右侧菜单
        /// </summary>
        private ContextMenu _deviceContextItems;

        /// <summary>
        /// 设备右侧菜单选项
        /// </summary>
        public ContextMenu DeviceContextItems
        {
            get => _deviceContextItems;
            set => SetProperty(ref _deviceContextItems, value);
        }

        #endregion

        #region SDK写入

        /// <summary>
        /// 添加子组菜单
        /// </summary>
        public ICommand AddSubGroupCommand { get; }

        /// <summary>
        /// 解散组菜单
        /// </summary>
        public ICommand UninstallGroupCommand { get; }

        /// <summary>
        /// 重命名设备菜单
        /// </summary>
        public ICommand RenameCommand { get; }

        /// <summary>
        /// Only a group parameter is acted on; any other parameter leaves the tree unchanged.
        /// </summary>
        private void OnRenameCommand(object obj)
        {
            if (obj is TreeGroupItemModel group)
            {
                // 确保其他所有项都不处于编辑状态
                SetIsEditingRecursive(TreeViewItems, false);
                // Cleared across the whole tree first, so at most one group shows its rename box.
                SetEditingMode(group, true);
            }
        }

        /// <summary>
        /// 删除设备菜单
        /// </summary>
        public DelegateCommand<TreeDeviceItemModel> DeviceDeleteCommand { get; }

        /// <summary>
        /// 拖拽回调
        /// </summary>
        public DeviceDropHandler DeviceDropHandler { get; }

        /// <summary>
        /// 批量登录命令
        /// </summary>
        public DelegateCommand<object> BatchLoginCommand { get; }

        /// <summary>
        /// 批量重命名命令
        /// </summary>
        public DelegateCommand<object> BatchRenameCommand { get; }

        /// <summary>
        /// 批量修改密码命令
        /// </summary>
        public DelegateCommand<object> BatchChangePasswordCommand { get; }

        /// <summary>
        /// 批量退出登录命令
        /// </summary>
        public DelegateCommand<object> BatchLogoutCommand { get; }

        /// <summary>
        /// 批量删除离线设备命令
        /// </summary>
        public DelegateCommand<object> BatchDeleteOfflineCommand { get; }

        /// <summary>
        /// 左键单击（选中对象）
        /// </summary>
        public ICommand LeftClickCommand { get; }

        /// <summary>
        /// 右键事件
        /// </summary>
        public DelegateCommand<object> RightClickCommand { get; set; }

        #endregion

        /// <summary>
        /// Every command below can always execute; each batch handler checks for an empty selection
        /// itself.
        /// </summary>
        public AbsDeviceListViewModel() : base(false)
        {
            DeviceDropHandler = new DeviceDropHandler(this);
            AddSubGroupCommand = new DelegateCommand<object>(OnAddSubGroupCommand, o => true);
            UninstallGroupCommand = new DelegateCommand<object>(OnUninstallGroupCommand, o => true);
            DeviceDeleteCommand = new DelegateCommand<TreeDeviceItemModel>(OnDeviceDeleteCommand, _ => true);
            RenameCommand = new DelegateCommand<object>(OnRenameCommand, o => true);

            // 初始化批量操作命令
            SelectAllDevicesCommand = new DelegateCommand<object>(OnSelectAllDevices, o => true);
            ClearSelectionCommand = new DelegateCommand<object>(OnClearSelection, o => true);
            
            // 初始化右侧菜单批量操作命令
            BatchLoginCommand = new DelegateCommand<object>(OnBatchLogin, o => true);
            BatchRenameCommand = new DelegateCommand<object>(OnBatchRename, o => true);
            BatchChangePasswordCommand = new DelegateCommand<object>(OnBatchChangePassword, o => true);
            BatchLogoutCommand = new DelegateCommand<object>(OnBatchLogout, o => true);
            BatchDeleteOfflineCommand = new DelegateCommand<object>(OnBatchDeleteOffline, o => true);

            // 初始化多选集合
            SelectedDevices = new ObservableCollection<TreeDeviceItemModel>();
            _selectedDevicesSet = new HashSet<TreeDeviceItemModel>();
            // Raises the two count properties after each collection edit; code that edits many
            // devices sets _isBatchUpdating and raises them once afterwards.
            SelectedDevices.CollectionChanged += (s, e) =>
            {
                // 批量更新期间跳过通知，避免频繁刷新右侧菜单
                if (_isBatchUpdating)
                    return;
                
                // 当集合变化时，通知UI更新
                try
                {
                    RaisePropertyChanged(nameof(SelectedDeviceCount));
                    RaisePropertyChanged(nameof(IsMultiSelectMode));
                }
                catch (Exception ex)
                {
                    // A failure in a PropertyChanged listener is logged here instead of
                    // propagating into the code that edited the collection.
                    NLogHelper.LogError($"SelectedDevices 集合变化通知失败: {ex.Message}");
                }
            };
        }

        /// <summary>
        /// Empty; the flush on leaving device mode is done in UnloadForWorkModelSwitch.
        /// </summary>
        public override void OnUnLoad()
        {

        }

        /// <summary>
        /// 工作模式切换进入设备模式时调用。默认不触发列表刷新或自动选中，避免在新窗口显示完成之前抢主线程。
        /// </summary>
        public virtual void LoadForWorkModelSwitch()
        {
        }
        /// <summary>
        /// 离开设备工作模式前冲掉尚未落盘的设备持久化缓冲。
        /// </summary>
        public virtual Task UnloadForWorkModelSwitch()
        {
            // Cancels the service's pending initialisation synchronously before the flush is
            // started.
            _deviceListService.CancelPendingInit();
            // Returned, not awaited here: the caller decides whether to wait. The flush is bounded
            // by PendingDevicePersistFlushTimeout, and its failures are only logged.
            return FlushPendingDevicePersistOnUnloadAsync();
        }

        private async Task FlushPendingDevicePersistOnUnloadAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the continuation, including the catch block, run off
                // the UI thread; nothing after the await touches view state.
                await _deviceListService.FlushPendingDevicePersistAsync(PendingDevicePersistFlushTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any exception from the flush is logged here, so the task handed back to
                // UnloadForWorkModelSwitch completes without faulting.
                NLogHelper.LogError(Brireria.Base.Log.LogModuleType.Device, "AbsDeviceListViewModel.OnUnLoad flush pending device persist exception", ex);
            }
        }

        #region 重写方法

        /// <summary>
        /// 创建组回调
        /// </summary>
        protected abstract void OnAddGroup();

        /// <summary>
        /// 创建子组回调
        /// </summary>
        /// <param name="group"></param>
        protected abstract void OnAddSubGroup(TreeGroupItemModel group);

        /// <summary>
        /// 回调检查组名称是否重复
        /// </summary>
        /// <returns></returns>
        protected abstract bool OnCheckGroupNameExists(TreeItemModel deviceGroup);

        /// <summary>
        /// 创建设备右侧菜单
        /// </summary>
        /// <param name="itemModel"></param>
        protected abstract void CreateDeviceContextMenu(TreeDeviceItemModel itemModel);

        /// <summary>
        /// 添加设备回调
        /// </summary>
        protected abstract void OnAddDeviceAction();

        #endregion

        #region 外部调用

        /// <summary>
        /// Clears the search box so the tree is refreshed without a text filter; that refresh is
        /// queued on the dispatcher, so OnAddGroup runs before it.
        /// </summary>
        public void AddGroup()
        {
            this.SearchText = "";
            OnAddGroup();
        }

        private void OnAddSubGroupCommand(object obj)
        {
            // Only a group parameter leads anywhere; the search is cleared as in AddGroup and the
            // subclass then creates the child group, including its duplicate-name check.
            if (obj is TreeGroupItemModel group)
            {
                this.SearchText = "";
                NLogHelper.LogInfo("添加子组");
                // 重复名称校验
                OnAddSubGroup(group);
            }
        }

        /// <summary>
        /// The dialog only asks for confirmation; the group is dissolved in ConfirmCallback, and a
        /// parameter that is not a group is ignored there.
        /// </summary>
        private void OnUninstallGroupCommand(object obj)
        {
            NLogHelper.LogInfo("开始解散组");
            var vm = new DialogWindow(true);
            var dialogVm = (DialogBoxViewModel)vm.DataContext;
            dialogVm.SetDialogType(DialogType.DeleteConfirm);
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_DissolveGroup");
            dialogVm.ContentTip = ResourceDictionaryManager.GetResource("Device_DissolveGroupInfo");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Confirm");
            dialogVm.ConfirmCallback = () =>
            {
                NLogHelper.LogInfo("解散组");
                if (obj is TreeGroupItemModel group)
                {
                    OnUninstallGroup(group);
                }
            };
            vm.Show();
        }

        protected void OnUninstallGroup(TreeGroupItemModel group)
        {
            // A removed group with Level above 1 is tracked as a child group deletion, any other
            // as a main group deletion.
            ScreenGroupOperationType deleteOp = group.Level > 1 ? ScreenGroupOperationType.DeleteChildGroup : ScreenGroupOperationType.DeleteMainGroup;
            string groupName = group.Name;
            _deviceListService.RemoveDeviceGroupModel(
                group.Id,
                resGroup =>
                {
                    // 埋点：上报屏组删除（放在 UI 调度回调内，不阻塞 Service 层和 UI）
                    TrackingPointManager.Instance.TryTrackScreenGroup(deleteOp, () => TrackingPointBuilder.BuildScreenGroupProperties(deleteOp, groupName, ""));

                    // The tree returned by the service is bound directly; _searchTreeViewItems is
                    // not replaced here, so the next discovery refresh binds whatever that field
                    // holds.
                    TreeViewItems = resGroup;
                    //更新设备统计
                    var stats = CalculateDeviceStats(resGroup);
                    AllCount = stats.totalCount;
                    OnlineLoggedCount = stats.onlineLoggedCount;
                    OnlineNotLoggedCount = stats.onlineNotLoggedCount;
                    OfflineCount = stats.offlineCount;
                });
        }

        protected void AddGroup(TreeGroupItemModel group, string name, GroupType groupType)
        {
            // The parent's level picks the tracking type: adding under a parent with Level 0 is a
            // main group, under any deeper parent a child group.
            bool isSubGroup = group.Level > 0;
            ScreenGroupOperationType createOp = isSubGroup ? ScreenGroupOperationType.CreateChildGroup : ScreenGroupOperationType.CreateMainGroup;

            _deviceListService.AddDeviceGroupModel(
                group,
                name,
                groupType,
                resGroup =>
                {
                    //对resGroup 组名进行判断，找到添加的组，并设置为编辑状态
                    var newGroup = this.FindGroupByName(resGroup, group.Id, name);
                    // Located by name and parent id in the returned tree; with two same-named
                    // groups under one parent the first in pre-order wins, and when none is found
                    // no tracking or rename mode happens.
                    if (newGroup != null)
                    {
                        var group1 = newGroup;

                        // 埋点：上报屏组创建（放在 UI 调度回调内，不阻塞 Service 层和 UI）
                        TrackingPointManager.Instance.TryTrackScreenGroup(createOp, () => TrackingPointBuilder.BuildScreenGroupProperties(createOp, name, ""));

                        // Editing flags are cleared on the currently bound tree and set on the new
                        // group inside resGroup before the dispatcher binds resGroup, so the new
                        // group appears already in rename mode.
                        SetIsEditingRecursive(TreeViewItems, false);
                        SetEditingMode(group1, true);
                    }
                    
                    // UI操作必须在UI线程执行，优先级与列表刷新一致
                    TaskAsyncHelper.ToUiDispatcher(() =>
                    {
                        // UpdateTreeViewItemsToView rebinds TreeViewItems to _searchTreeViewItems
                        // whenever that is non-null and sets the counters from it; the lines after
                        // it then overwrite the four counters with figures from resGroup.
                        TreeViewItems = resGroup;
                        UpdateTreeViewItemsToView();
                        var stats = CalculateDeviceStats(resGroup);
                        AllCount = stats.totalCount;
                        OnlineLoggedCount = stats.onlineLoggedCount;
                        OnlineNotLoggedCount = stats.onlineNotLoggedCount;
                        OfflineCount = stats.offlineCount;
                    }, false, DispatcherPriority.Normal);
                });
        }

        protected TreeGroupItemModel FindGroupByName(TreeItemModel root, string pid, string groupName)
        {
            // Pre-order search: the node itself is tested before its children, and a match needs
            // both the name and the parent id.
            if (root is TreeGroupItemModel group && group.Name == groupName && group.Pid == pid)
            {
                return group;
            }

            foreach (var child in root.Children)
            {
                var found = FindGroupByName(child, pid, groupName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public void SetEditingMode(TreeGroupItemModel group, bool isEditing)
        {
            // Entering edit mode only sets the flag; leaving it also clears keyboard focus if a
            // TextBox holds it, queued at Input priority instead of run inline.
            group.IsEditing = isEditing;

            // 如果退出编辑模式（确认或取消），清除文本框焦点以取消文本框选中状态
            if (!isEditing)
            {
                // 使用 Dispatcher 确保在 UI 线程上执行
                TaskAsyncHelper.ToUiDispatcher(() =>
                {
                    // 仅在当前有文本框获得焦点时才清除焦点
                    if (Keyboard.FocusedElement is TextBox)
                    {
                        Keyboard.ClearFocus();
                    }
                }, false, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Public entry point for views; delegates to the subclass's duplicate-name check.
        /// </summary>
        public bool CheckGroupNameExists(TreeItemModel deviceGroup)
        {
            return OnCheckGroupNameExists(deviceGroup);
        }

        /// <summary>
        /// 根节点左键选中
        /// </summary>
        /// <param name="parameter"></param>
        internal void LeftClick(object parameter, bool focusUpdate = false)
        {
            //点击选中清空所有编辑状态
            SetIsEditingRecursive(TreeViewItems, false);
            // Any parameter that is not a TreeItemModel counts as a click on blank space and
            // selects null, which clears the multi selection and publishes an empty selection.
            if (parameter is TreeItemModel item)
            {
                NLogHelper.LogInfo("触发选中" + item.Id);
                // Re-clicking the already selected item does nothing unless focusUpdate is true;
                // HandleClickWithModifiers passes true when more than one device was selected
                // before the click, so collapsing three selected devices to one of them still
                // republishes it.
                var check = SelectedTreeItemModel == item;
                if (check && !focusUpdate)
                {
                    return;
                }
                ;
                OnItemSelected(item);
            }
            else
            {
                NLogHelper.LogInfo("触发选中事件【空白】");
                OnItemSelected(null);
            }
        }

        /// <summary>
        /// Central single selection path: records the item, aligns the multi selection with it,
        /// raises MainPageSelectionChanged immediately and publishes SelectDeviceTreeItem after the
        /// 50 ms debounce.
        /// </summary>
        protected void OnItemSelected(TreeItemModel item)
        {
            // Null and groups are stored too; since only a TreeDeviceItemModel here is compared in
            // CalculateDeviceStats, status change detection stays inactive until a device is
            // selected again.
            _selectedDevice = item;
            _selectedDeviceStatue = item?.Status;
            NLogHelper.LogDebug("选中的设备:" + item?.Name + "选中的设备状态:" + item?.Status);
            // 双向同步：单选选中设备时，自动同步到多选状态
            if (item is TreeDeviceItemModel device)
            {
                // 如果当前不是多选模式，或者选中的设备不在多选列表中，则同步
                if (SelectedDevices.Count != 1 || !_selectedDevicesSet.Contains(device))
                {
                    // 单选设备时，自动同步到多选状态（保持多选机制的一致性）
                    SyncSingleSelectionToMultiSelection(device);
                }
            }
            else
            {
                // 如果不是设备而是组，清除多选状态
                ClearMultiSelectionInternal();
                // A plain group selection becomes the anchor for later Shift and Ctrl clicks.
                _lastClickedItem = item;
            }
            
            base.OnSelectDeviceTreeItem(item, true);

            // 主窗口 VM 不持有 Device VM 引用：改为 UI 层转发
            RaiseMainPageSelectionChanged(item, 
                item is TreeDeviceItemModel ? new[] { (TreeDeviceItemModel)item } : System.Array.Empty<TreeDeviceItemModel>());

            // Used only for logging; groups and null log "-".
            var debounceSn = item is TreeDeviceItemModel debounceDevice ? debounceDevice.SN : "-";
            NLogHelper.LogInfo(LogModuleType.Device, $"[PerfTiming] SelectDeviceTreeItem debounce request sn={debounceSn} itemId={item?.Id ?? "null"} (ActionDebouncer 50ms 窗口内合并后续 publishAction)");
            // Captured now and compared when the debounced action runs; e.g. a click captures
            // version 7, a Ctrl click 20 ms later publishes a multi selection and bumps it to 8,
            // so this single publish is skipped.
            var requestVersion = Volatile.Read(ref _selectDevicePublishVersion);
            
            // 50ms 防抖
            _selectDeviceMessageDebouncer.Debounce((parma, callback) =>
            {
                if (requestVersion != Volatile.Read(ref _selectDevicePublishVersion))
                {
                    NLogHelper.LogInfo(LogModuleType.DeviceMultiSelect, $"[SelectDeviceRace] debounce->single skipped stale version={requestVersion}");
                    callback?.Invoke();
                    return;
                }

                // If the selection grew to two or more devices inside the debounce window, the
                // batch message is published instead; that publish also bumps the version.
                if (this.SelectedDevices.Count >= 2)
                {
                    NLogHelper.LogInfo(LogModuleType.Device, $"[PerfTiming] SelectDeviceTreeItem debounce publishAction multi count={this.SelectedDevices.Count}");
                    NLogHelper.LogInfo(LogModuleType.DeviceMultiSelect, $"[SelectDeviceRace] debounce->batch count={this.SelectedDevices.Count}");
                    PublishMultiSelectDeviceTreeItemMessage();
                    callback?.Invoke();
                    return;
                }
                // parma is the item handed to Debounce below, the same object as item for this
                // call.
                var callBackItem = parma as TreeItemModel;
                var callSn = callBackItem is TreeDeviceItemModel callDevice ? callDevice.SN : debounceSn;
                NLogHelper.LogInfo(LogModuleType.Device, $"[PerfTiming] SelectDeviceTreeItem debounce publishAction begin sn={callSn} itemId={callBackItem?.Id ?? "null"}");
                
                // 发布选中设备消息（同时更新单选和多选状态）
                var devices = new List<TreeItemModel> { parma as TreeItemModel };
                // The payload is a one-element list even for a single selection, and holds a null
                // element when the selection was cleared.
                MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", devices), DispatcherPriority.ContextIdle);

                // The selected id is remembered only in device work mode;
                // RunPendingTreeRefreshOnUiThread reads it back after discovery, and a cleared
                // selection stores an empty string, which the restore step ignores.
                if (CommonAppConfig.AppCurrentWorkModel == AppWorkModel.Device)
                {
                    SharePreference.GetInstance("EvtavoSharePreference.json").SetValue("TreeItemModelSelected", item?.Id ?? "");
                }

                // The debouncer's callback is invoked on every exit path of this action.
                callback?.Invoke();
            }, item, false);
        }

        /// <summary>
        /// 清除主窗口设备选中状态（用于设备被移除时）
        /// </summary>
        private void PublishMainPageDeviceSelectionCleared()
        {
            // Raises the event with no item and no devices, then publishes SelectDeviceTreeItem
            // with a null payload through the UI dispatcher.
            RaiseMainPageSelectionChanged(null, System.Array.Empty<TreeDeviceItemModel>());
            
            // 清除选择消息
            TaskAsyncHelper.ToUiDispatcher(() =>
            {
                MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", null), System.Windows.Threading.DispatcherPriority.DataBind);
            }, false, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// 由 UI 安装：将树选中 / 多选选中转发为跨组件通知
        /// </summary>
        private void RaiseMainPageSelectionChanged(TreeItemModel selectedItem, IReadOnlyList<TreeDeviceItemModel> selectedDevices)
        {
            // Invoked synchronously; with no subscriber nothing happens.
            MainPageSelectionChanged?.Invoke(this, new DeviceSelectionChangedEventArgs(selectedItem, selectedDevices));
        }

        private void RaiseMainPageSelectionChangedFromSelectedDevices()
        {
            // Passes a copy of the multi selection and no single item.
            RaiseMainPageSelectionChanged(null, SelectedDevices.ToList());
        }

        #endregion

        #region 多选功能实现

        /// <summary>
        /// 发布多选设备消息到右侧
        /// 当多选设备数量大于1时，发布多选消息让右侧显示主界面
        /// </summary>
        private void PublishMultiSelectDeviceTreeItemMessage()
        {
            var count = this.SelectedDevices.Count;
            // Only the log line depends on the count; the message below is published for any
            // count, including 0 or 1.
            if (count >= 2)
            {
                NLogHelper.LogDebug(LogModuleType.DeviceMultiSelect, $"[SelectDeviceRace] batch count={count}");
            }

            // Bumping the version and clearing the debouncer together stop a pending single
            // publish: a queued one is dropped, and one that runs anyway sees a newer version and
            // skips.
            var version = Interlocked.Increment(ref _selectDevicePublishVersion);
            NLogHelper.LogInfo(LogModuleType.DeviceMultiSelect, $"[SelectDeviceRace] cancel stale single version={version}");
            _selectDeviceMessageDebouncer.Clear();
            // The payload is a copy of SelectedDevices, so later edits do not change what
            // subscribers received.
            MessageCenter.Instance.Publish(this, new MessageEventArgs("SelectDeviceTreeItem", SelectedDevices.ToList()), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// 将单选选中同步到多选状态（双向同步）
        /// 当单选选中设备时，自动同步到多选状态，保持多选机制的一致性
        /// </summary>
        private void SyncSingleSelectionToMultiSelection(TreeDeviceItemModel device)
        {
            // Replaces the whole multi selection with this one device; _isBatchUpdating is not
            // set, so the collection handler raises the count properties too, alongside the
            // explicit raises below.
            try
            {
                // 清除之前的多选状态（但不发布消息，因为稍后会发布）
                ClearMultiSelectionInternal();
                
                // 设置多选标记（但不发布消息）
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                
                // 添加到多选集合（触发CollectionChanged事件）
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
                // The device becomes the anchor for the next Shift range selection.
                _lastClickedItem = device;
                
                // 通知UI更新
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and leave the selection as far as it got.
                NLogHelper.LogDebug("SyncSingleSelectionToMultiSelection: " + ex.Message);
            }
        }

        /// <summary>
        /// 递归设置所有项的 IsEditing 状态
        /// </summary>
        /// <param name="item">要设置的项</param>
        /// <param name="isEditing">是否处于编辑状态</param>
        protected void SetIsEditingRecursive(TreeItemModel item, bool isEditing)
        {
            // Every node's children are walked, so groups nested at any depth are reset.
            if (item is TreeGroupItemModel group)
            {
                group.IsEditing = isEditing;
            }

            // 递归处理子项
            foreach (var child in item.Children)
            {
                SetIsEditingRecursive(child, isEditing);
            }
        }

        /// <summary>
        /// 右键选中处理
        /// </summary>
        /// <param name="obj"></param>
        internal void RightClick(object obj)
        {
            // Group right clicks leave the menu unchanged here; a device gets the batch menu
            // whenever two or more devices are selected, whether or not the clicked device is one
            // of them.
            if (obj is TreeDeviceItemModel item)
            {
                // 如果设备在多选列表中，显示批量操作菜单
                if (IsMultiSelectMode && SelectedDeviceCount > 1)
                {
                    CreateBatchContextMenu();
                }
                else
                {
                    // The subclass builds the single device menu for the clicked device.
                    CreateDeviceContextMenu(item);
                }
            }
        }

        /// <summary>
        /// 删除单个设备
        /// </summary>
        /// <param name="device"></param>
        private void OnDeviceDeleteCommand(TreeDeviceItemModel device)
        {
            // The callback's flag is the dialog's checkbox state: when checked, offline devices
            // across the whole device tree are removed as well as this one.
            OnShowDeleteDeviceDialog(false, isBatchDelete =>
            {
                var deviceModel = device.DeviceModel;
                if (isBatchDelete)
                {
                    TrackTerminalControlResult(TerminalControlOperationType.Delete, ControlPageName.Main, deviceModel, true);
                    DeviceListService.Instance.RemoveDeviceModelBySn(device);
                    DeviceListService.Instance.RemoveOfflineDevicesInGroup(DeviceListService.Instance.DeviceTreeModel);
                }
                else
                {
                    // 单个删除
                    TrackTerminalControlResult(TerminalControlOperationType.Delete, ControlPageName.Main, deviceModel, true);
                    DeviceListService.Instance.RemoveDeviceModelBySn(device);
                }

                // The tree and counters are refreshed before the selection check, so
                // FirstSelectOnlineDevice sees the updated OnlineLoggedCount.
                UpdateTreeViewItemsToView();

                // 如果删除的是当前选中的设备，清除主窗口选中状态
                if (device.SN == SelectedTreeItemModel?.SN)
                {
                    // When the deleted device was the selected one, the first Busy device, then
                    // the first Idle one, is selected instead; if none qualifies the selection is
                    // cleared and the cleared state published.
                    if (!FirstSelectOnlineDevice())
                    {
                        OnItemSelected(null);
                        PublishMainPageDeviceSelectionCleared();
                    }
                }
            });
        }

        private void OnShowDeleteDeviceDialog(bool isBatchDelete, Action<bool> onConfirm)
        {
            var vm = new DialogWindow(true);
            var dialogVm = (DialogBoxViewModel)vm.DataContext;
            dialogVm.SetDialogType(DialogType.DeleteConfirm);
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_RightItemDeleteTipTitle");
            dialogVm.ContentTip = isBatchDelete ? ResourceDictionaryManager.GetResource("Device_BatchDeleteTip") : ResourceDictionaryManager.GetResource("Device_RightItemDeleteTipContent");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemDeleteButton");
            // The checkbox is shown only for a single delete; the batch caller's callback ignores
            // the flag.
            dialogVm.IsShowMuti = !isBatchDelete;
            dialogVm.ConfirmCallback = () =>
            {
                // The checkbox is read at confirm time, not when the dialog opened.
                onConfirm(dialogVm.IsCheckMuti);
            };


            vm.Show();
        }



        /// <summary>
        /// 创建批量操作菜单
        /// </summary>
        protected virtual void CreateBatchContextMenu()
        {
            // A new menu is built on every multi-device right click and assigned to
            // DeviceContextItems, replacing the earlier one.
            var contextMenu = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
            contextMenu.BorderBrush = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");
            // 批量登录
            var loginItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Text_Device_Login") ?? "登录", BatchLoginCommand, null, "LoginDrawingImage", "TextColor1");
            // Each label falls back to built-in text when the resource lookup returns null; no
            // command parameter is set because every batch handler reads the current
            // SelectedDevices.
            contextMenu.Items.Add(loginItem);

            // 批量重命名
            var renameItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_Rename") ?? "重命名", BatchRenameCommand, null, "RightItemEditDrawingImage", "TextColor1");
            contextMenu.Items.Add(renameItem);

            // 批量修改密码
            var changePasswordItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Text_Device_ChangePassword") ?? "修改密码", BatchChangePasswordCommand, null, "RightItemChangePwdDrawingImage", "TextColor1");
            contextMenu.Items.Add(changePasswordItem);

            // 批量退出登录
            var logoutItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemLoginOut") ?? "退出登录", BatchLogoutCommand, null, "RightItemLoginOutDrawingImage", "TextColor1");
            contextMenu.Items.Add(logoutItem);

            // 分隔符
            var separator = new Separator { Margin = new Thickness(-30, 4, 0, 4) };
            separator.Background = ResourceDictionaryManager.GetResourceObj<Brush>("DefaultBorderBrush");
            contextMenu.Items.Add(separator);

            // 批量删除离线设备
            var deleteItem = CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemDelete") ?? "删除", BatchDeleteOfflineCommand, null, "RightItemDeleteDrawingImage", "TextColor1");
            contextMenu.Items.Add(deleteItem);

            DeviceContextItems = contextMenu;
        }

        /// <summary>
        /// 批量登录：从选中设备中筛出在线未登录设备，再弹批量登录框
        /// </summary>
        protected virtual void OnBatchLogin(object obj)
        {
            // Works on a copy so selection changes while a dialog is open do not alter the list.
            var selectedDevices = this.GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量登录：没有选中的设备");
                return;
            }

            // Idle is the state counted as online but not logged in; e.g. 5 selected devices with
            // 2 Idle, 2 Busy and 1 Offline pass only the 2 Idle ones on.
            var onlineAndUnloggedDevices = selectedDevices
                .Where(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Idle)
                .ToList();

            if (onlineAndUnloggedDevices.Count == 0)
            {
                NLogHelper.LogInfo($"批量登录：选中 {selectedDevices.Count} 个设备，其中 0 个在线未登录");
                // With no Idle device a caution box is shown and no dialog opens.
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_BatchNotHasUnlogged"), ResultType.Caution, 3, null, null);
                return;
            }

            NLogHelper.LogInfo($"批量登录：选中 {selectedDevices.Count} 个设备，其中 {onlineAndUnloggedDevices.Count} 个在线未登录");
            OnBatchLoginImpl(onlineAndUnloggedDevices);
        }

        /// <summary>
        /// 批量登录的具体实现（子类可重写自定义行为，如打开弹框）
        /// </summary>
        /// <param name="devices">需要批量登录的设备列表（已筛好在线未登录）</param>
        /// <param name="onWindowClosed">弹框关闭后的回调（用于刷新列表等）</param>
        protected virtual void OnBatchLoginImpl(List<TreeDeviceItemModel> devices, System.Action onWindowClosed = null)
        {
            if (devices == null || devices.Count == 0)
            {
                NLogHelper.LogDebug("OnBatchLoginImpl: 无设备待处理");
                return;
            }

            // 打开批量登录弹框
            var windowDevices = devices.Select(d => d.DeviceModel).ToList();
            // The window receives device models, not tree nodes, plus the close callback, which is
            // null when called from OnBatchLogin.
            var batchWindow = new Brireria.UI.Device.View.BatchLoginView(windowDevices, onWindowClosed);
            // Shown non-modally, so this method returns while the window is still open.
            batchWindow.Show();

            NLogHelper.LogDebug($"OnBatchLoginImpl: 已打开批量登录弹框，{devices.Count} 个设备");
        }

        /// <summary>
        /// 批量重命名：确认选中设备中存在在线已登录设备后，按树中顺序弹批量重命名框
        /// </summary>
        protected virtual void OnBatchRename(object obj)
        {
            var selectedDevices = this.GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量重命名：没有选中的设备");
                return;
            }

            // Busy devices are only counted, not filtered: at least one must be present, but every
            // selected device, whatever its status, goes on to the rename dialog.
            var onlineAndLoggedInCount = selectedDevices
                .Count(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Busy);

            if (onlineAndLoggedInCount == 0)
            {
                NLogHelper.LogInfo($"批量重命名：选中 {selectedDevices.Count} 个设备，其中 0 个在线已登录");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_BatchNotHasLogined"), ResultType.Caution, 3, null, null);
                return;
            }

            NLogHelper.LogInfo($"批量重命名：选中 {selectedDevices.Count} 个设备，其中 {onlineAndLoggedInCount} 个在线已登录");
            // Sorted into tree order so the dialog lists devices as they appear in the tree, not
            // in click order.
            var sortedDevices = SortDevicesByTreeOrder(selectedDevices);
            OnBatchRenameImpl(sortedDevices);
        }

        /// <summary>
        /// 按左侧树中的顺序对设备列表排序
        /// </summary>
        private List<TreeDeviceItemModel> SortDevicesByTreeOrder(List<TreeDeviceItemModel> devices)
        {
            // Zero or one device needs no sorting; a null list becomes an empty one.
            if (devices == null || devices.Count <= 1)
                return devices ?? new List<TreeDeviceItemModel>();

            var selectedSet = new HashSet<TreeDeviceItemModel>(devices);
            var result = new List<TreeDeviceItemModel>(devices.Count);

            // 从根节点遍历，按树中出现顺序收集选中的设备
            CollectSelectedInTreeOrder(TreeViewItems, selectedSet, result);

            // 兜底：若有设备未在树中找到（理论上不应该），追加到末尾
            if (result.Count != devices.Count)
            {
                // Devices not found under TreeViewItems are appended in their selection order;
                // e.g. selection [D, A, B] with A and B in the tree and D missing gives [A, B, D].
                foreach (var d in devices)
                {
                    if (!result.Contains(d))
                        result.Add(d);
                }
            }

            return result;
        }

        /// <summary>
        /// 递归遍历树节点，按先序遍历收集属于 selectedSet 的设备
        /// </summary>
        private void CollectSelectedInTreeOrder(TreeItemModel node, HashSet<TreeDeviceItemModel> selectedSet, List<TreeDeviceItemModel> result)
        {
            // Walks every child regardless of IsVisible, so hidden selected devices still get
            // their tree position.
            if (node == null)
                return;

            foreach (var child in node.Children)
            {
                // Devices are collected where they occur and groups are descended into where they
                // occur, giving a pre-order sequence.
                if (child is TreeDeviceItemModel device)
                {
                    if (selectedSet.Contains(device))
                        result.Add(device);
                }
                else if (child is TreeGroupItemModel subGroup)
                {
                    CollectSelectedInTreeOrder(subGroup, selectedSet, result);
                }
            }
        }

        /// <summary>
        /// 批量重命名的具体实现（子类可重写自定义行为）
        /// </summary>
        /// <param name="devices">需要重命名的设备列表</param>
        /// <param name="onResultsReceived">可选回调，不传则弹出批量操作结果弹框</param>
        protected virtual void OnBatchRenameImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            if (devices == null || devices.Count == 0)
            {
                NLogHelper.LogDebug("OnBatchRenameImpl: 无设备待处理");
                return;
            }

            var windowDevices = devices.Select(d => d.DeviceModel).ToList();
            // The results callback runs when the window reports results, after which a multi
            // selection is republished.
            var batchRenameWindow = new Brireria.UI.Device.View.BatchRenameView(windowDevices, results =>
            {
                // A caller-supplied callback replaces the popup; without one the standard result
                // popup is shown with the rename resource keys.
                onResultsReceived?.Invoke(results);
                if (onResultsReceived == null)
                {
                    ShowBatchOperationResults(results, "Device_RenameSuccess", "Device_RenameFailed", "Device_BatchRenameDetail");
                }
                // 完成后：仍处于多选时重发选中消息，刷新右侧状态
                ReassertMultiSelectRightPanelIfNeeded();
            });
            // Non-modal, so the method returns before any result arrives.
            batchRenameWindow.Show();

            NLogHelper.LogDebug($"OnBatchRenameImpl: 已打开批量重命名弹框，{devices.Count} 个设备");
        }

        /// <summary>
        /// 批量修改密码：确认选中设备中存在在线已登录设备后，弹批量修改密码框
        /// </summary>
        protected virtual void OnBatchChangePassword(object obj)
        {
            var allSelectedDevices = this.GetSelectedDevicesSnapshot();
            if (allSelectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量修改密码：没有选中的设备");
                return;
            }
            // Busy devices are counted only to gate the dialog; OnBatchChangePasswordImpl below
            // receives every selected device, not just these.
            var onlineAndLoggedInDevices = allSelectedDevices
                .Where(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Busy)
                .ToList();
            if (onlineAndLoggedInDevices.Count == 0)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_BatchNotHasLogined"),
                    ResultType.Caution, 3, null, null);
                return;
            }
            NLogHelper.LogInfo($"批量修改密码：选中 {allSelectedDevices.Count} 个设备，其中 {onlineAndLoggedInDevices.Count} 个在线已登录");

            OnBatchChangePasswordImpl(allSelectedDevices);
        }

        /// <summary>
        /// 批量修改密码的具体实现（子类可重写自定义行为）
        /// </summary>
        /// <param name="devices">需要修改密码的设备列表</param>
        /// <param name="onResultsReceived">可选回调，不传则弹出结果弹框</param>
        protected virtual void OnBatchChangePasswordImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            if (devices == null || devices.Count == 0)
            {
                NLogHelper.LogDebug("OnBatchChangePasswordImpl: 无设备待处理");
                return;
            }

            var windowDevices = devices.Select(d => d.DeviceModel).ToList<brireria.Core.Device.Model.Device.DeviceModel>();
            var changePasswordWindow = new Brireria.UI.Device.View.ChangePasswordView(windowDevices, results =>
            {
                onResultsReceived?.Invoke(results);
                if (onResultsReceived == null)
                {
                    ShowBatchOperationResults(results, "Device_ChangePwdSuccess", "Device_ChangePwdFailed", "Device_BatchChangePwdDetail");
                }
                ReassertMultiSelectRightPanelIfNeeded();
            });
            // ShowDialog blocks until the window closes, so the log line after it runs only then.
            changePasswordWindow.ShowDialog();

            NLogHelper.LogDebug($"OnBatchChangePasswordImpl: 已打开修改密码弹框，{devices.Count} 个设备");
        }

        /// <summary>
        /// 批量退出登录
        /// </summary>
        protected virtual void OnBatchLogout(object obj)
        {
            var selectedDevices = GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量退出登录：没有选中的设备");
                return;
            }

            // This first filter only decides whether the confirm dialog is shown.
            var onlineAndLoggedInDevices = selectedDevices
                .Where(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Busy)
                .ToList();

            if (onlineAndLoggedInDevices.Count == 0)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_BatchNotHasLogined"),
                    ResultType.Caution, 3, null, null);
                return;
            }

            // 显示确认弹窗
            ShowLogoutConfirm(() =>
            {

                // Statuses are filtered again when the user confirms, so a device that logged out
                // or went offline while the dialog was open is left out.
                var onlineAndLoggedInDevices = selectedDevices
                    .Where(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Busy)
                    .ToList();
                NLogHelper.LogInfo($"批量退出登录：选中 {selectedDevices.Count} 个设备，其中 {onlineAndLoggedInDevices.Count} 个在线已登录");
                OnBatchLogoutImpl(onlineAndLoggedInDevices);
            });
        }

        /// <summary>
        /// 退出登录的确认弹窗，确认后执行 confirmCallback（批量与单台设备的退出登录共用）
        /// </summary>
        protected void ShowLogoutConfirm(Action confirmCallback)
        {
            var vm = new DialogWindow(true);
            var dialogVm = (DialogBoxViewModel)vm.DataContext;
            dialogVm.SetDialogType(DialogType.DeleteConfirm);
            dialogVm.Content = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutTipTitle");
            dialogVm.ContentTip = ResourceDictionaryManager.GetResource("Device_BatchLogoutTip");
            dialogVm.TipsVisibility = Visibility.Visible;
            dialogVm.RightButtomText = ResourceDictionaryManager.GetResource("Device_RightItemLoginOutButton");
            // The callback runs only on confirm; cancelling does nothing.
            dialogVm.ConfirmCallback = confirmCallback;
            vm.Show();
        }

        /// <summary>
        /// 批量退出登录的具体实现
        /// </summary>
        /// <param name="devices">需要批量退出登录的设备列表</param>
        /// <param name="onResultsReceived">可选回调，如果提供则不弹出结果弹框；不传则弹出结果弹框</param>
        protected virtual void OnBatchLogoutImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            // 调用 Service 执行批量退出登录
            var deviceModels = devices.Select(d => d.DeviceModel).ToList();
            // The service call runs synchronously here and returns a list of per-device results.
            var results = DeviceListService.Instance.BatchLogout(deviceModels);
            foreach (var result in results)
            {
                // Results are matched back to tree nodes by Sn; a result whose Sn matches none
                // yields a null device, which TrackTerminalControlResult skips.
                var device = devices.FirstOrDefault(d => d.DeviceModel?.Sn == result.Sn)?.DeviceModel;
                // The page is Multi when more than one device was passed and Main otherwise.
                TrackTerminalControlResult(TerminalControlOperationType.LogOut, devices.Count > 1 ? ControlPageName.Multi : ControlPageName.Main, device, result.Success, reason: result.FailReason ?? string.Empty);
            }
            // 有回调就传给回调，没回调就弹结果弹框
            if (onResultsReceived != null)
            {
                // The callback and the popup are exclusive: exactly one of them receives the
                // results.
                onResultsReceived(results);
            }

            if (onResultsReceived == null)
            {
                ShowBatchOperationResults(results, "Device_logoutSuccess", "Device_logoutFailed");
            }
            // 退出登录后：仍处于多选时重发选中消息，刷新右侧快捷菜单
            ReassertMultiSelectRightPanelIfNeeded();
            NLogHelper.LogDebug($"OnBatchLogoutImpl: {devices.Count} 个设备，成功 {results.Count(r => r.Success)} 个");
        }

        /// <summary>
        /// 批量结果回调/无回调弹框后：仍处于多选右侧快捷菜单态时，重发选中消息以拉取各设备最新状态。
        /// </summary>
        private void ReassertMultiSelectRightPanelIfNeeded()
        {
            // Needs at least two selected devices; with one or none the right panel is left as the
            // single selection flow set it.
            if (SelectedDevices == null || SelectedDevices.Count <= 1)
                return;

            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }
        #endregion
        /// <summary>
        /// 批量删除离线设备
        /// </summary>
        protected virtual void OnBatchDeleteOffline(object obj)
        {
            var selectedDevices = GetSelectedDevicesSnapshot();
            if (selectedDevices.Count == 0)
            {
                NLogHelper.LogDebug("批量删除离线设备：没有选中的设备");
                return;
            }

            // Only Offline devices are deleted; online devices in the selection stay selected.
            var offlineDevices = selectedDevices
                .Where(d => d.DeviceModel != null && d.DeviceModel.Status == DeviceStatus.Offline)
                .ToList();

            if (offlineDevices.Count == 0)
            {
                NLogHelper.LogInfo($"批量删除离线设备：选中 {selectedDevices.Count} 个设备，其中 0 个离线");
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_BatchNotHasOffline"), ResultType.Caution, 3, null, null);
                return;
            }
            NLogHelper.LogInfo($"批量删除离线设备：选中 {selectedDevices.Count} 个设备，其中 {offlineDevices.Count} 个离线");
            // 弹出确认提示， 二次提示
            OnShowDeleteDeviceDialog(true, isBatchDelete =>
            {
                // The confirm flag is ignored: batch deletion removes exactly the offline devices
                // collected above.
                OnBatchDeleteOfflineImpl(offlineDevices);
            });
        }

        /// <summary>
        /// 批量删除离线设备的具体实现
        /// </summary>
        /// <param name="devices">需要批量删除的离线设备列表</param>
        /// <param name="onResultsReceived">可选回调，如果提供则不弹出结果弹框</param>
        protected virtual void OnBatchDeleteOfflineImpl(List<TreeDeviceItemModel> devices, Action<List<DeviceOperationResult>> onResultsReceived = null)
        {
            // 调用 Service 执行批量删除
            var results = DeviceListService.Instance.BatchRemoveOfflineDevices(devices);

            // 有回调就传给回调，没回调就弹结果弹框
            if (onResultsReceived != null)
            {
                onResultsReceived(results);
            }

            if (onResultsReceived == null)
            {
                ShowBatchOperationResults(results, "Common_DeleteSuccess", "Common_DeleteFailed");
            }
            NLogHelper.LogDebug($"OnBatchDeleteOfflineImpl: {devices.Count} 个设备，成功 {results.Count(r => r.Success)} 个");
            // Refreshed first so AllCount below reflects the tree after removal.
            UpdateTreeViewItemsToView();
            // With no devices left at all, the selection is cleared outright.
            var totalCount = this.AllCount;
            if (totalCount == 0)
            {
                OnItemSelected(null);
                PublishMainPageDeviceSelectionCleared();
            }
            else
            {
                // 重建多选为「仍存在于当前树中的设备」，再选中只剩 1 台时弹出单选快捷菜单
                var previous = GetSelectedDevicesSnapshot();
                // Devices are kept if the service still finds their SN in the device tree; e.g. 4
                // selected with 2 deleted leaves 2 and the multi selection is republished, 1 left
                // becomes a single selection, 0 falls back to the first online device.
                var stillMulti = previous
                    .Where(d => DeviceListService.Instance.QueryTreeDevice(x => x.SN == d.SN).Any())
                    .ToList();
                // Each removal runs without _isBatchUpdating, so the collection handler raises the
                // count notifications per device.
                foreach (var removed in previous.Except(stillMulti).ToList())
                    RemoveDeviceFromMultiSelection(removed);

                if (stillMulti.Count == 0)
                {
                    if (!FirstSelectOnlineDevice())
                    {
                        OnItemSelected(null);
                        PublishMainPageDeviceSelectionCleared();
                    }
                }
                else if (stillMulti.Count == 1)
                {
                    // OnItemSelected realigns the multi selection to this device alone and
                    // publishes it as a single selection.
                    OnItemSelected(stillMulti[0]);
                }
                else
                {
                    RaisePropertyChanged(nameof(SelectedDeviceCount));
                    RaisePropertyChanged(nameof(IsMultiSelectMode));
                    RaiseMainPageSelectionChangedFromSelectedDevices();
                    PublishMultiSelectDeviceTreeItemMessage();
                }
            }
        }

        /// <summary>
        /// 显示批量操作结果弹框
        /// </summary>
        /// <param name="results">操作结果列表</param>
        /// <param name="successMsgKey">成功消息的资源key</param>
        /// <param name="failMsgKey">失败消息的资源key</param>
        protected virtual void ShowBatchOperationResults(List<DeviceOperationResult> results, string successMsgKey, string failMsgKey, string detailTitleKey = null)
        {
            // Nothing is shown for a null or empty result list.
            if (results == null || results.Count == 0)
                return;

            var successCount = results.Count(r => r.Success);
            var failCount = results.Count - successCount;

            // When every result succeeded a Success popup is shown, and only if a success key was
            // given; otherwise nothing appears.
            if (failCount == 0)
            {
                if (!string.IsNullOrWhiteSpace(successMsgKey))
                {
                    var successText = ResourceDictionaryManager.GetResource(successMsgKey);
                    BatchOperationResultManager.Instance.ShowPopup(
                        BatchOperationResultBox.OperationStatus.Success,
                        successText,
                        null,
                        3);
                }
                return;
            }

            // 构建特定失败信息
            var failMsg = string.Empty;
            // Any failure, including when every device failed, uses the Partial status with the
            // failure text.
            if (!string.IsNullOrWhiteSpace(failMsgKey))
            {
                failMsg = ResourceDictionaryManager.GetResource(failMsgKey);
            }
            var failedResults = results.Where(r => !r.Success).ToList();
            // One detail row per failed device: the name falls back to Sn, then to an empty
            // string, and FailReason is treated as a resource key whose text is shown. E.g. 5
            // results with 3 successes give failCount 2 and two rows.
            var details = new ObservableCollection<DeviceOperation>(
                failedResults.Select(r => new DeviceOperation
                {
                    DeviceName = r.DeviceName ?? r.Sn ?? "",
                    FailureReason = (r.FailReason == null ? null : ResourceDictionaryManager.GetResource(r.FailReason)) ?? ""
                }));

            // Without a title key the generic failure-reason title is used.
            var detailTitle = string.IsNullOrWhiteSpace(detailTitleKey)
                ? ResourceDictionaryManager.GetResource("Control_SetFailedReason")
                : ResourceDictionaryManager.GetResource(detailTitleKey);

            // The detail window opens only when the popup invokes this action and there are rows
            // to show.
            Action showDetailAction = () =>
            {
                if (details.Count > 0)
                {
                    BatchOperationDetail detailWindow = new BatchOperationDetail(detailTitle ?? "", details);
                    detailWindow.Show();
                }
            };

            BatchOperationResultManager.Instance.ShowPopup(
                BatchOperationResultBox.OperationStatus.Partial,
                failMsg,
                showDetailAction,
                autoCloseSeconds: 5);
        }

        /// <summary>
        /// 获取当前选中设备快照，便于异步回调安全遍历。
        /// </summary>
        /// <returns>选中设备列表快照</returns>
        protected List<TreeDeviceItemModel> GetSelectedDevicesSnapshot()
        {
            try
            {
                // ToList copies the collection; if that throws, the error is logged and an empty
                // list returned, so callers see no selection.
                return SelectedDevices?.ToList() ?? new List<TreeDeviceItemModel>();
            }
            catch (Exception ex)
            {
                NLogHelper.LogDebug($"GetSelectedDevicesSnapshot 异常: {ex.Message}");
                return new List<TreeDeviceItemModel>();
            }
        }
        #region 设备统计方法

        /// <summary>
        /// 计算设备统计信息（递归遍历树形结构，包括文件夹和子设备）
        /// </summary>
        /// <param name="treeItem">树形设备根节点</param>
        /// <returns>设备统计信息元组</returns>
        protected static (int totalCount, int onlineLoggedCount, int onlineNotLoggedCount, int offlineCount) CalculateDeviceStats(TreeItemModel treeItem)
        {
            // A null root counts as an empty tree.
            if (treeItem == null)
                return (0, 0, 0, 0);

            int totalCount = 0;
            int onlineLoggedCount = 0;
            int onlineNotLoggedCount = 0;
            int offlineCount = 0;

            // A group never counts itself; it returns the sums of its children's results.
            if (treeItem.IsGroup)
            {
                // 文件夹节点：递归统计所有子节点（包括子文件夹和设备）
                foreach (var child in treeItem.Children)
                {
                    var childStats = CalculateDeviceStats(child);
                    totalCount += childStats.totalCount;
                    onlineLoggedCount += childStats.onlineLoggedCount;
                    onlineNotLoggedCount += childStats.onlineNotLoggedCount;
                    offlineCount += childStats.offlineCount;
                }
            }
            else
            {
                // 设备节点：统计自身状态
                totalCount++;
                // A device adds 1 to the total and at most 1 to one bucket; a status other than
                // Offline, Busy or Idle counts toward the total only. E.g. a group holding Busy,
                // Idle and Offline devices plus a subgroup with one Busy device yields (4, 2, 1,
                // 1).
                offlineCount = (treeItem.Status == DeviceStatus.Offline) ? 1 : 0;
                onlineLoggedCount = (treeItem.Status == DeviceStatus.Busy) ? 1 : 0;
                onlineNotLoggedCount = (treeItem.Status == DeviceStatus.Idle) ? 1 : 0;

                //如果是选中的设备且设备状态发生变化，则更新设备状态
                if (treeItem is TreeDeviceItemModel device)
                {
                    // Side effect during counting: the device is compared by SN with the
                    // statically remembered selection.
                    if (_selectedDevice is TreeDeviceItemModel selectedDevice)
                    {
                        if (device.DeviceModel.Sn == selectedDevice.DeviceModel.Sn && device.DeviceModel.Status != _selectedDeviceStatue)
                        {
                            NLogHelper.LogDebug($"{device.SN}选中的设备状态发生变化，更新设备状态{device.DeviceModel.Status}");
                            // Published with a null sender because the method is static; the
                            // stored status is updated right after, so one change is reported
                            // once.
                            MessageCenter.Instance.Publish(null,new MessageEventArgs("DeviceStateChanged",treeItem), DispatcherPriority.DataBind);
                            _selectedDeviceStatue = device.DeviceModel.Status;
                        }
                    }
                }
            }

            return (totalCount, onlineLoggedCount, onlineNotLoggedCount, offlineCount);
        }

        #endregion

        /// <summary>
        /// 递归收集当前树下所有在线设备的 SN（状态为 Busy 或 Idle）。
        /// </summary>
        private static void CollectOnlineDeviceSns(TreeItemModel treeItem, ICollection<string> dest)
        {
            // Appends, in pre-order, the SNs of devices whose status is Busy or Idle; blank SNs
            // and nodes without a device model are skipped, and whether duplicates survive depends
            // on dest.
            if (treeItem == null)
                return;

            if (treeItem.IsGroup)
            {
                if (treeItem.Children == null)
                    return;

                foreach (var child in treeItem.Children)
                {
                    CollectOnlineDeviceSns(child, dest);
                }

                return;
            }

            // 叶子节点一定是 TreeDeviceItemModel
            if (!(treeItem is TreeDeviceItemModel device) || device.DeviceModel == null)
                return;

            var status = device.DeviceModel.Status;
            if (status != DeviceStatus.Busy && status != DeviceStatus.Idle)
                return;

            var sn = device.DeviceModel.Sn;
            if (!string.IsNullOrWhiteSpace(sn))
            {
                dest.Add(sn);
            }
        }

        /// <summary>
        /// 处理主机发现结果：记录根节点并安排 UI 线程合并刷新。
        /// </summary>
        protected void SearchDevicesHandle(TreeGroupItemModel res)
        {
            NLogHelper.LogDebug(LogModuleType.DeviceDiscover, "device discover handle");
            // Results without a root or without a children list are ignored, leaving the previous
            // tree in place.
            if (res != null && res.Children != null)
            {
                // Only the reference is stored here; binding, filtering and counting wait for the
                // UI-thread refresh.
                _searchTreeViewItems = res;
                // Dirty is set before scheduling, so a refresh already inside its loop picks this
                // data up on its next pass.
                Interlocked.Exchange(ref _treeRefreshDirty, 1);
                ScheduleTreeRefresh();
            }
        }

        /// <summary>
        /// 请求 UI 线程刷新列表/统计；多次调用会合并为一次实际刷新。
        /// </summary>
        private void ScheduleTreeRefresh()
        {
            // Only the caller that flips the flag from 0 to 1 queues a refresh; any other returns
            // and relies on the one already queued.
            if (Interlocked.CompareExchange(ref _isTreeRefreshScheduled, 1, 0) != 0)
                return;

            UiDispatcherProvider.Invoke(RunPendingTreeRefreshOnUiThread, UiDispatchPriority.Normal);
        }

        /// <summary>
        /// Runs on the UI thread and folds any number of scheduled requests into passes of one
        /// loop.
        /// </summary>
        private void RunPendingTreeRefreshOnUiThread()
        {
            // Cleared before the work so that a discovery result arriving during this refresh can
            // queue a follow-up.
            Interlocked.Exchange(ref _isTreeRefreshScheduled, 0);

            // If a refresh is already running, this one marks the tree dirty and queues another
            // instead of running inside it.
            if (Interlocked.CompareExchange(ref _isTreeRefreshRunning, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _treeRefreshDirty, 1);
                ScheduleTreeRefresh();
                return;
            }

            try
            {
                // 合并刷新后，从本地配置恢复上次记住的选中项
                do
                {
                    // Dirty is cleared at the start of each pass; the loop condition consumes any
                    // dirty mark set meanwhile and runs one more pass.
                    Interlocked.Exchange(ref _treeRefreshDirty, 0);
                    NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][DeviceDiscover] ui update begin");
                    UpdateTreeViewItemsToView();
                    NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][DeviceDiscover] list refresh returned");

                    // Reads back the id stored by OnItemSelected in device work mode.
                    var id = SharePreference.GetInstance("EvtavoSharePreference.json").GetValue("TreeItemModelSelected");
                    if (!string.IsNullOrEmpty(id) && SelectedTreeItemModel?.Id != id && !IsSetDefaultSelectDevice)
                    {
                        NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][DeviceDiscover] restore selected begin itemId=" + id);
                        // Searches _searchTreeViewItems, hidden nodes included; a found item is
                        // selected through OnItemSelected, and if none is found the flag stays
                        // false so the next refresh tries again.
                        IsSetDefaultSelectDevice = SelectedTreeViewItems(_searchTreeViewItems, id);
                        NLogHelper.LogDebug(LogModuleType.Device, $"[PerfTiming][DeviceDiscover] restore selected end itemId={id} found={IsSetDefaultSelectDevice}");
                    }
                    NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][DeviceDiscover] ui update end");
                }
                while (Interlocked.CompareExchange(ref _treeRefreshDirty, 0, 1) == 1);
            }
            finally
            {
                // Running is released in finally so an exception does not block later refreshes; a
                // dirty mark left at this point gets a newly scheduled pass.
                Interlocked.Exchange(ref _isTreeRefreshRunning, 0);
                // 执行期间又有 Invoke 入队 → 再补一轮
                if (Volatile.Read(ref _treeRefreshDirty) == 1)
                    ScheduleTreeRefresh();
            }
        }

        /// <summary>
        /// 刷新列表视图
        /// </summary>
        protected void UpdateTreeViewItemsToView()
        {
            NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] begin");
            // Before the first discovery result nothing is bound and only the counters are
            // recomputed from whatever TreeViewItems holds.
            if (_searchTreeViewItems != null)
            {
                //完成筛选条件
                bool hasFilter = !string.IsNullOrEmpty(_searchText)
                              || CurrentFilterType != DeviceFilterType.All;
                // Worked case: search "ab" sets hasFilter and hides non-matching nodes; clearing
                // it gives hasFilter false but _filterActive still true, so one more pass makes
                // every node visible and resets _filterActive, and later refreshes skip filtering.
                if (hasFilter || _filterActive)
                {
                    NLogHelper.LogDebug(LogModuleType.Device, $"[PerfTiming][ListRefresh] filter begin filter={CurrentFilterType} hasSearchText={!string.IsNullOrEmpty(_searchText)} filterActive={_filterActive}");
                    FilterTreeViewItems(_searchTreeViewItems, CurrentFilterType, _searchText);
                    NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] filter end");
                    _filterActive = hasFilter;
                }
                
                NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] bind begin");
                // The bound root is always the discovery tree itself, filtered in place.
                TreeViewItems = _searchTreeViewItems;
                //遍历 如果所有的都不可见，那么就说明不符合搜索条件
                HasTreeViewItems = TreeViewItems != null && TreeViewItems.Children.Any(x => x.IsVisible);
                // Becomes false after the first bind and is not set back to true anywhere in this
                // class.
                IsSearching = false;
                NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] bind end");
            }

            NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] stats begin");
            // Counted from TreeViewItems regardless of IsVisible, so the counters describe the
            // whole tree, not the filtered view.
            var stats = CalculateDeviceStats(TreeViewItems);
            NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] stats end");
            AllCount = stats.totalCount;
            OnlineLoggedCount = stats.onlineLoggedCount;
            OnlineNotLoggedCount = stats.onlineNotLoggedCount;
            OfflineCount = stats.offlineCount;
            NLogHelper.LogDebug(LogModuleType.Device, "[PerfTiming][ListRefresh] end");
        }

        #region 筛选功能实现

        
        /// <summary>
        /// 当前筛选类型
        /// </summary>
        public DeviceFilterType CurrentFilterType
        {
            get => _currentFilterType;
            set
            {
                // A changed filter refreshes the tree synchronously on the setter's thread.
                if (SetProperty(ref _currentFilterType, value))
                {
                    UpdateTreeViewItemsToView();
                }
            }
        }

        /// <summary>
        /// 设备筛选类型
        /// </summary>
        public enum DeviceFilterType
        {
            /// <summary>
            /// 离线设备
            /// </summary>
            Offline = 0,
            /// <summary>
            /// 其他设备
            /// </summary>
            Other = 1,
            /// <summary>
            /// 全部设备
            /// </summary>
            All = 2
        }

        /// <summary>
        /// 根据筛选条件过滤树形视图项
        /// </summary>
        protected void FilterTreeViewItems(TreeGroupItemModel item, DeviceFilterType deviceFilterType = DeviceFilterType.All, string searchText = "")
        {
            if (item == null) return;

            // 遍历当前节点的所有子节点
            foreach (var child in item.Children)
            {
                // Groups are filtered bottom-up: their children first, then the group's own
                // visibility from its direct children.
                if (child.IsGroup)
                {
                    // 递归处理子组
                    FilterTreeViewItems((TreeGroupItemModel)child, deviceFilterType, searchText);
                    // 组显示规则：
                    // 1. 无搜索文本：强制显示
                    // 2. 有搜索文本：至少有一个子节点可见时显示
                    if (string.IsNullOrEmpty(searchText))
                    {
                        // Without search text every group stays visible, even one whose devices
                        // are all hidden by the status filter.
                        child.IsVisible = true;
                    }
                    else
                    {
                        // 检查是否有任何子节点可见（包括递归子组）
                        bool hasVisibleChild = ((TreeGroupItemModel)child).Children.Any(c => c.IsVisible);
                        // With search text a group shows only if a direct child is visible; since
                        // subgroups were resolved first, a match deep down keeps every ancestor
                        // group visible.
                        child.IsVisible = hasVisibleChild;
                    }


                }
                else
                {
                    // 设备节点显示条件：
                    // 1. 设备名称/IP/SN 匹配搜索文本（不区分大小写）
                    // 2. 匹配选中的筛选类型
                    if ((string.IsNullOrEmpty(searchText) ||
                        child.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase)||
                        child.IpAddress?.Contains(searchText, StringComparison.OrdinalIgnoreCase) == true ||
                        child.SN?.Contains(searchText, StringComparison.OrdinalIgnoreCase) == true) &&
                        (deviceFilterType == DeviceFilterType.All ||
                        deviceFilterType == DeviceFilterType.Other && child.Status != DeviceStatus.Offline||
                        deviceFilterType != DeviceFilterType.Other && (int)child.Status == (int)deviceFilterType))
                    {
                        // Text matches are case-insensitive substrings of Name, IpAddress or SN.
                        // Status: All passes any device, Other passes any status but Offline, and
                        // Offline passes a status whose numeric value equals that of
                        // DeviceFilterType.Offline (0). E.g. search "cam" with filter Other shows
                        // a Busy device named "Camera-2" and hides an Offline one of the same
                        // name.
                        child.IsVisible = true;
                    }
                    else
                    {
                        child.IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// 根据Id查找并选中指定设备
        /// </summary>
        protected bool SelectedTreeViewItems(TreeGroupItemModel item, string id)
        {
            if (item == null || item.Children == null || string.IsNullOrEmpty(id))
                return false;

            // Depth-first in tree order; the first node with the id, group or device, is selected,
            // and visibility is not checked.
            foreach (var child in item.Children)
            {
                if (child.Id == id)
                {
                    NLogHelper.LogDebug("找到选中的设备:" + child.Id);
                    OnItemSelected(child);
                    return true;
                }
                if (child.IsGroup)
                {
                    if (SelectedTreeViewItems((TreeGroupItemModel)child, id)) 
                        return true;
                }
            }

            return false;
        }

        #endregion 筛选功能实现

        /// <summary>
        /// 通用方法：创建 TopMenuItem
        /// </summary>
        /// <param name="header">菜单文本</param>
        /// <param name="command">命令</param>
        /// <param name="commandParameter">命令参数</param>
        /// <param name="iconSourceKey">图标资源键名</param>
        /// <param name="foregroundKey">文本颜色资源键名</param>
        /// <returns></returns>
        protected TopMenuItem CreateTopMenuItem(string header, ICommand command, object commandParameter, string iconSourceKey, string foregroundKey)
        {
            // Width NaN lets the item size itself to its content.
            var item = new TopMenuItem
            {
                Header = header,
                Command = command,
                CommandParameter = commandParameter,
                IconSource = ResourceDictionaryManager.GetResourceObj<ImageSource>(iconSourceKey),
                Style = ResourceDictionaryManager.GetResourceObj<Style>("ImgTextMenuItemStyle"),
                FontFamily = ResourceDictionaryManager.GetResourceObj<FontFamily>("RegularFamily"),
                FontSize = 14,
                FontWeight = FontWeights.Regular,
                Width = double.NaN,
                Margin = new Thickness(0, 2, 0, 2)
            };

            // A null key leaves the foreground from the style in place.
            if (foregroundKey != null)
            {
                item.Foreground = ResourceDictionaryManager.GetResourceObj<SolidColorBrush>(foregroundKey);
            }

            return item;
        }

        /// <summary>
        /// 树形结构选中项变化时，同步日志服务的设备
        /// </summary>
        /// <param name="model"></param>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            LogService.Instance.SetDeviceModel(model);
        }

        protected override void SubscribeEvent()
        {

        }
        #region 搜索过滤
        /// <summary>
        /// Writes the field directly: no PropertyChanged for SearchText, no debounce and no search
        /// tracking, and the refresh runs at once on the caller's thread.
        /// </summary>
        public void SearchDevices(string searchText)
        {
            // 设置搜索文本并更新视图
            _searchText = searchText;
            UpdateTreeViewItemsToView();
        }
        #endregion

        /// <summary>
        /// 点击添加设备
        /// </summary>
        public void AddDeviceAction()
        {
            OnAddDeviceAction();
        }

        /// <summary>
        /// Returns false at once when OnlineLoggedCount is 0, so the Idle fallback below is reached
        /// only when at least one Busy device is counted.
        /// </summary>
        protected bool FirstSelectOnlineDevice()
        {
            // 如果没有在线设备，则不执行选择操作
            if (OnlineLoggedCount <= 0)
            {
                return false;
            }
            // The first pass looks for a Busy device, the second for an Idle one; each walk is
            // depth-first and ignores visibility.
            if(SelectFirstOnlineDevice(TreeViewItems, DeviceStatus.Busy))
            {
                return true;
            }
            return  SelectFirstOnlineDevice(TreeViewItems, DeviceStatus.Idle);
        }

        private bool SelectFirstOnlineDevice(TreeItemModel treeItemModel, DeviceStatus deviceState = DeviceStatus.Busy)
        {
            if (treeItemModel.Children == null) return false;
            foreach (var child in treeItemModel.Children)
            {
                switch (child)
                {
                    // Devices in another state are skipped, a matching device is selected through
                    // OnItemSelected and ends the search, and groups are searched recursively
                    // where they occur.
                    case TreeDeviceItemModel deviceItem when deviceItem.DeviceModel.Status != deviceState:
                        continue;
                    case TreeDeviceItemModel deviceItem:
                        OnItemSelected(child);
                        return true;
                    case TreeGroupItemModel subGroup:
                        if (SelectFirstOnlineDevice(subGroup, deviceState)) return true;
                        break;
                }
               
            }
            return false;
        }

        #region 多选命令实现

        
        /// <summary>
        /// 全选当前树中所有设备
        /// </summary>
        private void OnSelectAllDevices(object obj)
        {
            try
            {
                // 一次性清除和设置，避免多次触发PropertyChanged事件
                _isBatchUpdating = true;
                // Cleared and refilled with _isBatchUpdating set so the collection handler stays
                // silent; the counts are raised once in finally.
                ClearMultiSelectionInternal();
                // Only visible devices are selected, so "select all" during a search selects just
                // the matches.
                SelectAllDevicesInGroup(TreeViewItems);
            }
            finally
            {
                _isBatchUpdating = false;
                // 一次性通知所有属性变更
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            // Published even when fewer than two devices ended up selected.
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 清除所有选择
        /// </summary>
        private void OnClearSelection(object obj)
        {
            // Shift and Ctrl anchors keep their values; only the last clicked item is reset.
            ClearMultiSelection();
            _lastClickedItem = null;
        }

        /// <summary>
        /// 清除之前选中组下的设备（当切换到新组时）
        /// </summary>
        private void ClearDevicesInPreviousGroup()
        {
            if (_currentSelectedGroup == null)
                return;

            // Only the previous group's currently visible devices are deselected.
            var previousGroupDevices = GetAllDevicesInGroup(_currentSelectedGroup);
            foreach (var device in previousGroupDevices)
            {
                RemoveDeviceFromMultiSelection(device);
            }
            _currentSelectedGroup = null;

            // 通知UI更新多选状态
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
        }

        /// <summary>
        /// 清除所有多选状态
        /// </summary>
        public void ClearMultiSelection()
        {
            try
            {
                // Runs with notifications suppressed and raises the counts once in finally, even
                // if clearing threw.
                _isBatchUpdating = true;
                ClearMultiSelectionInternal();
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("清除多选状态失败: " + ex.Message);
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
        }

        /// <summary>
        /// 清除所有多选状态（内部方法，不触发属性变更通知）
        /// </summary>
        private void ClearMultiSelectionInternal()
        {
            // Copied first because the collection is cleared after the flags are reset.
            var devicesToClear = SelectedDevices.ToArray();
            foreach (var device in devicesToClear)
            {
                device.IsMultiSelected = false;
                device.IsItemSelected = false;
            }

            // Clear raises CollectionChanged, so unless the caller set _isBatchUpdating the count
            // notifications are raised from here anyway.
            SelectedDevices.Clear();
            _selectedDevicesSet.Clear();
        }

        /// <summary>
        /// 选中组下的所有子设备
        /// 优化：减少PropertyChanged事件触发，直接操作集合和HashSet
        /// </summary>
        /// <param name="item">要选中的组或设备</param>
        /// <param name="clearFirst">是否先清除之前的选择</param>
        private void SelectAllDevicesInGroup(TreeItemModel item, bool clearFirst = false)
        {
            if (item == null) return;

            if (clearFirst)
            {
                ClearMultiSelectionInternal();
            }

            foreach (var child in item.Children)
            {
                // A hidden group is skipped with its whole subtree; devices already selected are
                // not added twice.
                if (child.IsVisible)
                {
                    if (child is TreeDeviceItemModel device)
                    {
                        if (!_selectedDevicesSet.Contains(device))
                        {
                            device.IsMultiSelected = true;
                            device.IsItemSelected = true;
                            SelectedDevices.Add(device);
                            _selectedDevicesSet.Add(device);
                        }
                    }
                    else if (child is TreeGroupItemModel subGroup)
                    {
                        SelectAllDevicesInGroup(subGroup);
                    }
                }
            }
        }

        /// <summary>
        /// 获取组下的所有设备（递归）
        /// </summary>
        private List<TreeDeviceItemModel> GetAllDevicesInGroup(TreeGroupItemModel group)
        {
            var devices = new List<TreeDeviceItemModel>();
            CollectDevicesRecursive(group, devices);
            return devices;
        }

        /// <summary>
        /// 递归收集设备
        /// </summary>
        private void CollectDevicesRecursive(TreeItemModel item, List<TreeDeviceItemModel> devices)
        {
            if (item?.Children == null) return;

            foreach (var child in item.Children)
            {
                // Visibility is checked at every level, so a visible device inside a hidden
                // subgroup is excluded.
                if (child.IsVisible)
                {
                    if (child is TreeDeviceItemModel device)
                    {
                        devices.Add(device);
                    }
                    else if (child is TreeGroupItemModel subGroup)
                    {
                        CollectDevicesRecursive(subGroup, devices);
                    }
                }
            }
        }

        /// <summary>
        /// 切换组的选中状态（用于Ctrl+左键点击组）
        /// </summary>
        private void ToggleGroupSelection(TreeGroupItemModel group)
        {
            if (group == null) return;

            // A group with no visible devices makes the Ctrl click a no-op.
            var devicesInGroup = GetAllDevicesInGroup(group);
            if (devicesInGroup.Count == 0) return;

            // E.g. a group with 3 visible devices of which 2 are selected adds the third; clicking
            // again with all 3 selected removes all 3.
            var allSelected = devicesInGroup.All(d => _selectedDevicesSet.Contains(d));

            try
            {
                // The adds and removes below run with the collection handler silenced; the counts
                // are raised explicitly afterwards.
                _isBatchUpdating = true;
                
                if (allSelected)
                {
                    // 如果全部选中，则全部取消选中
                    foreach (var device in devicesInGroup)
                    {
                        RemoveDeviceFromMultiSelection(device);
                    }
                }
                else
                {
                    // 如果部分或全部未选中，则全部选中
                    foreach (var device in devicesInGroup)
                    {
                        if (!_selectedDevicesSet.Contains(device))
                        {
                            device.IsMultiSelected = true;
                            device.IsItemSelected = true;
                            SelectedDevices.Add(device);
                            _selectedDevicesSet.Add(device);
                        }
                    }
                }

                // 通知UI属性变更
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));

                // 发布多选设备消息到右侧
                RaiseMainPageSelectionChangedFromSelectedDevices();
                // Published even when the toggle left one or no device selected.
                PublishMultiSelectDeviceTreeItemMessage();
            }
            finally
            {
                _isBatchUpdating = false;
            }
        }

        /// <summary>
        /// 选中组范围内的所有设备（用于Shift+左键点击组）
        /// </summary>
        private void SelectDeviceRangeToGroup(TreeGroupItemModel targetGroup)
        {
            var targetDevices = GetAllDevicesInGroup(targetGroup);
            if (targetDevices.Count == 0) return;

            // Positions are indexes into the flattened list of visible devices across the whole
            // tree.
            var allVisibleDevices = GetAllVisibleDevices(TreeViewItems);

            // The anchor fixed at the start of a Shift sequence wins over the last clicked item,
            // so repeated Shift clicks all measure from the same start.
            var rangeAnchor = _shiftStartAnchor ?? _lastClickedItem;
            if (rangeAnchor == null)
            {
                // Without any anchor the target group's devices are added to the selection without
                // clearing it.
                SelectAllDevicesInGroup(targetGroup);
                _lastClickedItem = targetGroup;
                return;
            }

            int? anchorStartIndex;
            int? anchorEndIndex;

            // A device anchor covers one position; a group anchor covers its first through last
            // visible device.
            if (rangeAnchor is TreeDeviceItemModel anchorDevice)
            {
                var anchorDeviceIndex = allVisibleDevices.IndexOf(anchorDevice);
                anchorStartIndex = anchorDeviceIndex >= 0 ? anchorDeviceIndex : null;
                anchorEndIndex = anchorStartIndex;
            }
            else if (rangeAnchor is TreeGroupItemModel anchorGroup)
            {
                var anchorGroupDevices = GetAllDevicesInGroup(anchorGroup);
                if (anchorGroupDevices.Count > 0)
                {
                    anchorStartIndex = allVisibleDevices.IndexOf(anchorGroupDevices[0]);
                    anchorEndIndex = allVisibleDevices.IndexOf(anchorGroupDevices[^1]);
                }
                else
                {
                    anchorStartIndex = anchorEndIndex = null;
                }
            }
            else
            {
                anchorStartIndex = anchorEndIndex = null;
            }

            int? targetStartIndex = null;
            int? targetEndIndex = null;
            // Finds the first and last positions of the target group's devices; e.g. with 10
            // visible devices and the group at positions 5 to 7, targetStart is 5 and targetEnd 7.
            for (int i = 0; i < allVisibleDevices.Count; i++)
            {
                if (targetDevices.Contains(allVisibleDevices[i]))
                {
                    if (targetStartIndex == null)
                        targetStartIndex = i;
                    targetEndIndex = i;
                }
            }

            // If the anchor or the target cannot be placed, the group's devices are added without
            // a range.
            if (targetStartIndex == null || targetEndIndex == null || anchorStartIndex == null || anchorEndIndex == null)
            {
                SelectAllDevicesInGroup(targetGroup);
                _lastClickedItem = targetGroup;
                return;
            }

            var startIndex = anchorStartIndex.Value;
            var endIndex = targetStartIndex.Value;
            // Range rules: an anchor device at 2 with target 5..7 selects 2..7; an anchor device
            // at 8 with target 5..7 selects 5..8, from the target's first position to the anchor's
            // last.
            if (startIndex > endIndex)
            {
                var temp = endIndex;
                endIndex = anchorEndIndex.Value;
                startIndex = temp;
            }
            else
            {
                endIndex = targetEndIndex.Value;
            }

            try
            {
                _isBatchUpdating = true;
                // The range replaces the previous selection.
                ClearMultiSelectionInternal();

                for (int i = startIndex; i <= endIndex; i++)
                {
                    var device = allVisibleDevices[i];
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }

                // The clicked group becomes the last clicked item; HandleClickWithModifiers also
                // records it as the current group.
                _lastClickedItem = targetGroup;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
                RaiseMainPageSelectionChangedFromSelectedDevices();
                PublishMultiSelectDeviceTreeItemMessage();
            }
            finally
            {
                _isBatchUpdating = false;
            }
        }

        /// <summary>
        /// 确保上一个选中的项被包含在选中列表中（用于Ctrl开始操作时）
        /// </summary>
        private void EnsurePreviousSelectionIncluded()
        {
            if (_lastClickedItem == null) return;

            // A group anchor contributes all its visible devices, a device anchor itself; nothing
            // is published here, the caller's following add or remove publishes.
            if (_lastClickedItem is TreeGroupItemModel previousGroup)
            {
                var devicesInPreviousGroup = GetAllDevicesInGroup(previousGroup);
                foreach (var device in devicesInPreviousGroup)
                {
                    if (!_selectedDevicesSet.Contains(device))
                    {
                        device.IsMultiSelected = true;
                        device.IsItemSelected = true;
                        SelectedDevices.Add(device);
                        _selectedDevicesSet.Add(device);
                    }
                }
            }
            else if (_lastClickedItem is TreeDeviceItemModel previousDevice)
            {
                if (!_selectedDevicesSet.Contains(previousDevice))
                {
                    previousDevice.IsMultiSelected = true;
                    previousDevice.IsItemSelected = true;
                    SelectedDevices.Add(previousDevice);
                    _selectedDevicesSet.Add(previousDevice);
                }
            }
        }

        /// <summary>
        /// 将设备添加到多选列表
        /// 优化：直接操作集合和HashSet，避免频繁触发PropertyChanged事件
        /// </summary>
        private void AddDeviceToSelection(TreeDeviceItemModel device)
        {
            // Remembered before adding so the first device of an empty selection also becomes the
            // single selection.
            var wasEmpty = _selectedDevicesSet.Count == 0;
            if (!_selectedDevicesSet.Contains(device))
            {
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
            }

            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            
            // Only when this call took the set from 0 to 1 device is SelectedTreeItemModel set to
            // it.
            if (wasEmpty && _selectedDevicesSet.Count == 1)
            {
                SelectedTreeItemModel = device;
            }
            
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            // Published even for one device, as a one-element list.
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 将设备从多选列表中移除
        /// 优化：直接操作集合和HashSet
        /// </summary>
        private void RemoveDeviceFromMultiSelection(TreeDeviceItemModel device)
        {
            // Flags are cleared even for a device that is not in the selection.
            device.IsMultiSelected = false;
            device.IsItemSelected = false;
            if (_selectedDevicesSet.Contains(device))
            {
                SelectedDevices.Remove(device);
                _selectedDevicesSet.Remove(device);
            }

            // If the device was the single selected item, that selection is reset to null.
            if (device == SelectedTreeItemModel)
            {
                SelectedTreeItemModel = default;
            }
        }

        /// <summary>
        /// 将设备从多选列表中移除并更新单选选中
        /// </summary>
        private void RemoveDeviceFromSelection(TreeDeviceItemModel device)
        {
            // Used for Ctrl-click deselection: removes the device, makes it the anchor and
            // republishes what remains.
            RemoveDeviceFromMultiSelection(device);
            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 批量添加组下的所有设备到多选列表
        /// </summary>
        private void AddGroupDevicesToSelection(TreeGroupItemModel group)
        {
            var devicesInGroup = GetAllDevicesInGroup(group);
            foreach (var device in devicesInGroup)
            {
                if (!_selectedDevicesSet.Contains(device))
                {
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }
            }
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 切换设备的选中状态（用于Ctrl+左键点击）
        /// </summary>
        private void ToggleDeviceSelection(TreeDeviceItemModel device)
        {
            if (device == null) return;

            // The last remaining device cannot be toggled off: with exactly this one device
            // selected, the method returns without any change or publish.
            if (_selectedDevicesSet.Contains(device))
            {
                if (_selectedDevicesSet.Count != 1)
                {
                    RemoveDeviceFromMultiSelection(device);
                }
                else
                {
                    return;
                }
            }
            else
            {
                device.IsMultiSelected = true;
                device.IsItemSelected = true;
                SelectedDevices.Add(device);
                _selectedDevicesSet.Add(device);
            }

            _lastClickedItem = device;
            RaisePropertyChanged(nameof(SelectedDeviceCount));
            RaisePropertyChanged(nameof(IsMultiSelectMode));
            
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 选中从上一个点击项到目标设备之间的所有设备（用于Shift+左键点击）
        /// </summary>
        /// <param name="targetDevice">目标设备</param>
        public void SelectDeviceRange(TreeDeviceItemModel targetDevice)
        {
            if (targetDevice == null) return;

            // Without any anchor this falls back to a Ctrl-style toggle.
            var rangeAnchor = _shiftStartAnchor ?? _lastClickedItem;
            if (rangeAnchor == null)
            {
                ToggleDeviceSelection(targetDevice);
                return;
            }

            var allVisibleDevices = GetAllVisibleDevices(TreeViewItems);

            // 找到起始和结束点的索引
            int startIndex;
            // -1 when the target is not among the visible devices, which also leads to the toggle
            // fallback below.
            int endIndex = allVisibleDevices.IndexOf(targetDevice);

            // 处理不同类型的起始点
            int? anchorStartIndex;
            int? anchorEndIndex;

            if (rangeAnchor is TreeDeviceItemModel anchorDevice)
            {
                var anchorDeviceIndex = allVisibleDevices.IndexOf(anchorDevice);
                anchorStartIndex = anchorDeviceIndex >= 0 ? anchorDeviceIndex : null;
                anchorEndIndex = anchorStartIndex;
            }
            else if (rangeAnchor is TreeGroupItemModel anchorGroup)
            {
                // 如果上一个点击的是组，找到组中所有设备的范围
                var anchorGroupDevices = GetAllDevicesInGroup(anchorGroup);
                if (anchorGroupDevices.Count > 0)
                {
                    anchorStartIndex = allVisibleDevices.IndexOf(anchorGroupDevices[0]);
                    anchorEndIndex = allVisibleDevices.IndexOf(anchorGroupDevices[^1]);
                }
                else
                {
                    anchorStartIndex = anchorEndIndex = null;
                }
            }
            else
            {
                anchorStartIndex = anchorEndIndex = null;
            }

            if (anchorStartIndex == null || anchorEndIndex == null || endIndex == -1)
            {
                // 如果找不到，回退到普通的切换选择
                ToggleDeviceSelection(targetDevice);
                return;
            }

            // 锚点为组时扩展到组范围；锚点为设备时只选择两者之间的设备
            if (rangeAnchor is TreeGroupItemModel)
            {
                // 从组开始的情况，扩展范围
                if (endIndex < anchorStartIndex.Value)
                {
                    // 向上扩展：从目标设备到组的末尾
                    startIndex = endIndex;
                    // Group anchor examples: with the group at positions 3..5, target 1 selects
                    // 1..5, target 8 selects 3..8 and target 4 selects 3..5.
                    endIndex = anchorEndIndex.Value;
                }
                else if (endIndex > anchorEndIndex.Value)
                {
                    // 向下扩展：从组的开始到目标设备
                    startIndex = anchorStartIndex.Value;
                    // endIndex保持不变
                }
                else
                {
                    // 目标设备在组范围内，选择组内所有设备
                    startIndex = anchorStartIndex.Value;
                    endIndex = anchorEndIndex.Value;
                }
            }
            else
            {
                // 从设备开始的情况，只选择范围内的设备
                startIndex = anchorStartIndex.Value;
                // Device anchor: the two positions are put in order, e.g. anchor 6 and target 2
                // select 2..6.
                if (startIndex > endIndex)
                {
                    var temp = startIndex;
                    startIndex = endIndex;
                    endIndex = temp;
                }
            }

            // 一次性清除和设置，避免多次触发PropertyChanged事件
            try
            {
                // The range replaces the whole previous selection, including devices added by Ctrl
                // outside it.
                _isBatchUpdating = true;
                ClearMultiSelectionInternal();

                // 选中范围内的所有设备
                for (int i = startIndex; i <= endIndex; i++)
                {
                    var device = allVisibleDevices[i];
                    device.IsMultiSelected = true;
                    device.IsItemSelected = true;
                    SelectedDevices.Add(device);
                    _selectedDevicesSet.Add(device);
                }
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
            
            // 发布多选设备消息到右侧
            RaiseMainPageSelectionChangedFromSelectedDevices();
            PublishMultiSelectDeviceTreeItemMessage();
        }

        /// <summary>
        /// 选中组下的所有设备（用于Ctrl+点击组标题）
        /// </summary>
        /// <param name="group">组</param>
        public void SelectGroupDevices(TreeGroupItemModel group)
        {
            // Adds the group's visible devices to the existing selection; unlike the Ctrl-click
            // path it raises no selection event and publishes no message.
            if (group == null) return;

            try
            {
                _isBatchUpdating = true;
                SelectAllDevicesInGroup(group);
            }
            finally
            {
                _isBatchUpdating = false;
                RaisePropertyChanged(nameof(SelectedDeviceCount));
                RaisePropertyChanged(nameof(IsMultiSelectMode));
            }
        }

        /// <summary>
        /// 获取所有可见的设备（用于Shift连续选择）
        /// </summary>
        private List<TreeDeviceItemModel> GetAllVisibleDevices(TreeItemModel item)
        {
            var devices = new List<TreeDeviceItemModel>();
            if (item == null) return devices;

            // Only each device's own IsVisible is checked, not its groups', whereas
            // GetAllDevicesInGroup also requires every enclosing group to be visible.
            foreach (var child in item.Children)
            {
                if (child is TreeDeviceItemModel device)
                {
                    if (device.IsVisible)
                    {
                        devices.Add(device);
                    }
                }
                else if (child is TreeGroupItemModel group)
                {
                    devices.AddRange(GetAllVisibleDevices(group));
                }
            }

            return devices;
        }

        /// <summary>
        /// 在树形控件中处理点击事件，支持Ctrl和Shift修饰键
        /// </summary>
        /// <param name="item">被点击的树形项目</param>
        /// <param name="isCtrlPressed">Ctrl键是否按下</param>
        /// <param name="isShiftPressed">Shift键是否按下</param>
        public void HandleClickWithModifiers(TreeItemModel item, bool isCtrlPressed, bool isShiftPressed)
        {
            try
            {
                // 处理空白处
                if (item == null)
                {
                    // A blank click with Ctrl or Shift held leaves the selection untouched.
                    if (!isCtrlPressed && !isShiftPressed)
                    {
                        // 非修饰键点击空白区域，清空所有选择
                        ClearMultiSelection();
                        _shiftStartAnchor = null;
                        _ctrlStartAnchor = null;
                    }
                    return;
                }

                // 处理设备项
                if (item is TreeDeviceItemModel device)
                {
                    //shift 连续操作
                    if (isShiftPressed && _lastClickedItem != null)
                    {
                        //shift 开始锚点初始化
                        if (_shiftStartAnchor == null)
                        {
                            // The anchor is fixed on the first Shift click and reused until a Ctrl
                            // or plain click clears it; a Shift click with no last clicked item
                            // falls through to the Ctrl or plain branches.
                            _shiftStartAnchor = _lastClickedItem;
                        }
                        // 选择从上一个点击项到当前设备的范围
                        SelectDeviceRange(device);
                    }
                    else if (isCtrlPressed)
                    {
                        //Ctrl 开始锚点初始化
                        if (_ctrlStartAnchor == null)
                        {
                            // On the first Ctrl click of a sequence the previously clicked item is
                            // pulled into the selection, so Ctrl-clicking after a plain click
                            // keeps the earlier device.
                            _ctrlStartAnchor = _lastClickedItem;
                            // Ctrl开始操作时，确保上一个选中的项也被包含
                            EnsurePreviousSelectionIncluded();
                        }
                        // Ctrl+点击：切换当前设备的选中状态
                        if (_selectedDevicesSet.Contains(device))
                        {
                            RemoveDeviceFromSelection(device);
                        }
                        else
                        {
                            AddDeviceToSelection(device);
                        }
                        //清空shift锚点
                        _shiftStartAnchor = null;
                    }
                    else
                    {
                        // Counted before clearing: a value above 1 makes LeftClick republish even
                        // if this device was already the single selection.
                        var selectionCountBeforeClick = _selectedDevicesSet.Count;
                        
                        // 普通点击：先清除之前所有选择，再选中当前设备
                        ClearMultiSelection();
                        device.IsMultiSelected = true;//多选操作
                        device.IsItemSelected = true;
                        
                        // 检查设备是否已经在选中列表中，如果不在才添加
                        if (!_selectedDevicesSet.Contains(device))
                        {
                            // After ClearMultiSelection the set is empty, so this branch runs on
                            // every plain device click.
                            SelectedDevices.Add(device);
                            _selectedDevicesSet.Add(device);
                            LeftClick(device, selectionCountBeforeClick > 1);
                        }
                        
                        // 记录这次点击的位置，用于下次Shift选择，清除锚点
                        _lastClickedItem = device;
                        _shiftStartAnchor = null;
                        _ctrlStartAnchor = null;
                    }
                }
                // 处理组项
                else if (item is TreeGroupItemModel group)
                {
                    if (isCtrlPressed)
                    {
                        //Ctrl 开始锚点初始化
                        if (_ctrlStartAnchor == null)
                        {
                            _ctrlStartAnchor = _lastClickedItem;
                            // Ctrl开始操作时，确保上一个选中的项也被包含
                            EnsurePreviousSelectionIncluded();
                        }
                        // Ctrl+点击组标题：切换组内所有设备的选中状态
                        ToggleGroupSelection(group);
                        _lastClickedItem = group;
                        //清空shift锚点
                        _shiftStartAnchor = null;
                    }
                    else if (isShiftPressed)
                    {
                        //shift 开始锚点初始化
                        if (_shiftStartAnchor == null)
                        {
                            _shiftStartAnchor = _lastClickedItem;
                        }
                        // Shift+点击组标题：选中所有到上一选中项的设备
                        SelectDeviceRangeToGroup(group);
                        // Recorded as the current group, whose devices a later plain group click
                        // deselects.
                        _currentSelectedGroup = group;
                    }
                    else
                    {
                        // 再次点击已选中的当前组时跳过重新刷新
                        if(group.IsItemSelected && _currentSelectedGroup == group)
                        {
                            // Clicking the already selected current group again returns without
                            // republishing.
                            return;
                        }
                        // 普通点击：先取消任何正在编辑的重命名操作
                        SetIsEditingRecursive(TreeViewItems, false);
                        // The previous group's devices are removed and the rest of the selection
                        // cleared, then OnItemSelected selects the group and publishes it.
                        ClearDevicesInPreviousGroup();
                        ClearMultiSelection();
                        OnItemSelected(group);
                        // 设置当前选中的组为锚点
                        _currentSelectedGroup = group;
                        _lastClickedItem = group;
                        //清空shift锚点
                        _shiftStartAnchor = null;
                        //清空ctrl锚点
                        _ctrlStartAnchor = null;

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception resets the multi selection and the Shift anchor; the Ctrl anchor
                // and the last clicked item keep their values.
                NLogHelper.LogError("HandleClickWithModifiers 处理点击失败: " + ex.Message);
                // 出现异常时的安全回退：清除所有多选状态
                ClearMultiSelection();
                _shiftStartAnchor = null;
            }
        }
        #endregion

        /// <summary>
        /// 上报终端控制操作结果埋点
        /// </summary>
        protected static void TrackTerminalControlResult(TerminalControlOperationType operationType, ControlPageName pageName, brireria.Core.Device.Model.Device.DeviceModel device, bool success, string value = "", string reason = "")
        {
            // Tracking is skipped for a null device or one with a blank SN.
            if (device == null || string.IsNullOrWhiteSpace(device.Sn))
            {
                return;
            }

            // Any device type other than ESP32C3 is reported as ESP32.
            var terminalType = device.DeviceType == DeviceType.ESP32C3
                ? OperationTypeConverter.ToTerminalTypeString(TerminalType.ESP32C3)
                : OperationTypeConverter.ToTerminalTypeString(TerminalType.ESP32);
            TerminalControlTrackingHelper.Track(operationType, pageName, terminalType, device.Sn, success, value, reason, device.ModelId.ToString());
        }
    }

}
