/*
 * Backs the network settings panel: context-menu actions on one WiFi entry (log in after a
 * confirmation dialog, disconnect, forget), disconnecting every connected network, opening the
 * add-network dialog, and editing the list of network detection addresses. WiFi actions resolve
 * their target through WifiConfigInfo and the selectedWifi name. They hand the work to
 * NetWorkService, whose callbacks only log results or show a popup. Detection rows live in
 * NetworkDetectInfoList, and the class tracks changes to that collection and to each row so that
 * CheckBtnEnable re-runs whenever rows are added, removed, enabled, edited or re-addressed. Row
 * commands also keep NewRowIndex pointing at the row just added or edited, and keep at least one
 * row enabled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.View.UserControlView;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using brireria.Core.Device;
using brireria.Core.Device.Model.Protocol;
using Color = System.Drawing.Color;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Common.Enum;
using Brireria.UI.MonitorControl.View;
using Task = System.Threading.Tasks.Task;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 网络
    /// </summary>
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// When WifiConfigInfo is null, it is taken from WifiList by matching Name against
        /// selectedWifi. The loop does not stop at a hit, so with duplicate names the last match
        /// wins. If the list is empty, no name is remembered or nothing matches, the method returns
        /// before acting. arg must be a string holding an integer: "0" logs in, "1" disconnects,
        /// "2" forgets, and any other number only logs.
        /// </summary>
        public void OnMenuItemSelectedCommand(object arg)
        {
            if(WifiConfigInfo==null)
            {
                if(WifiList.Count > 0)
                {
                    if (selectedWifi != null)
                    {
                        foreach (var item in WifiList)
                        {
                            if (item.Name == selectedWifi)
                            {
                                WifiConfigInfo = item;
                            }
                        }
                    } 
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            if (WifiConfigInfo != null)
            {
                // Remembers the acted-on name so a later call with WifiConfigInfo cleared can find
                // the same entry again.
                selectedWifi = WifiConfigInfo.Name;
            }
            else
            {
                return;
            }
            switch (int.Parse((string)arg))
            {
                case 0:
                    // A network that is already connected or still connecting gets no login
                    // dialog.
                    if (WifiConfigInfo.State == brireria.Core.Device.Control.NetWork.AccessPointState.已连接 || WifiConfigInfo.State == brireria.Core.Device.Control.NetWork.AccessPointState.连接中)
                    {
                        break;
                    }
                    ShowDialogWindow(DialogType.Confirmation, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                        () =>
                        {
                            NLogHelper.LogDebug("用户确认登录");
                            // The login window is sized to the main window's current actual size
                            // and centred on it. ShowDialog blocks inside the confirm callback
                            // until the window closes.
                            WifiLogin win = new WifiLogin()
                            {
                                Owner = Application.Current.MainWindow,
                                ResizeMode = ResizeMode.CanResize,
                                Width = Application.Current.MainWindow.ActualWidth,
                                Height = Application.Current.MainWindow.ActualHeight,
                        };
                            var viewModel = (WifiLoginViewModel)win.DataContext;
                            viewModel.UpdateScreenInfo(WifiConfigInfo);
                            // The connection-state subscription needs a serial number, which is
                            // only available when DeviceModel is a TreeDeviceItemModel. For other
                            // device models the dialog opens without the subscription.
                            if (DeviceModel is TreeDeviceItemModel deviceItemModel)
                            {
                                viewModel.RegisterWifiConnectStateSubscription(deviceItemModel.DeviceModel.Sn);
                            }
                            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            win.ShowDialog();
                        },
                        () =>
                        {
                            NLogHelper.LogDebug("用户取消登录");
                        });

                    break;
                case 1:
                    // Disconnect and Forget below are keyed by network name.
                    NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】开始");
                    NetWorkService.Instance.Disconnect(WifiConfigInfo.Name, result =>
                    {
                        // A null result is treated the same as a failed one, and the failure log
                        // prints an empty code in that case.
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】成功");
                        }
                        else
                        {
                            NLogHelper.LogDebug($"断开WIFI【{WifiConfigInfo.Name}】失败【{result?.Code}】");
                        }
                    });
                    break;
                case 2:
                    // Unlike disconnect, forgetting shows no popup to the user; the outcome is
                    // only logged.
                    NetWorkService.Instance.Forget(WifiConfigInfo.Name, result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug("忘记密码成功");
                        }
                        else
                        {
                            NLogHelper.LogDebug("忘记密码失败");
                        }

                    });
                    break;
                default:
                    NLogHelper.LogDebug("未知命令");
                    break;
            }
        }

        public ICommand MenuItemConnectedCommand
        {
            get
            {
                // A fresh command object is built on every read, and it can always execute.
                return new DelegateCommand<object>(OnMenuItemConnectedCommand, arg => true);
            }
        }
        /// <summary>
        /// Sends one Disconnect request per entry in WifiListConnect. A confirmation dialog comes
        /// first only when IsSpecificConnection(2) returns true. Each request reports back on its
        /// own, so disconnecting three networks can show up to three success popups. An empty or
        /// null list only logs.
        /// </summary>
        public void OnMenuItemConnectedCommand(object arg)
        {
            if (WifiListConnect != null && WifiListConnect.Count > 0)
            {
                if (IsSpecificConnection(2))
                {
                    ShowDialogWindow(DialogType.Confirmation, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                        () =>
                        {

                            for (int i = 0; i < WifiListConnect.Count; i++)
                            {
                                // The name is copied into a variable declared inside the loop
                                // body, so each asynchronous callback logs its own network. The
                                // for counter i is one variable shared by every closure, so
                                // reading it inside a callback could give a later value.
                                var wifiName = WifiListConnect[i].Name;
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始");
                                NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, result =>
                                {
                                    if (result != null && result.IsSuccess)
                                    {
                                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectSuccess"));
                                        NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功");

                                    }
                                    else
                                    {
                                        NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败");
                                    }
                                });
                            }
                        },
                        () =>
                        {
                            NLogHelper.LogDebug("用户取消断开WiFi连接");
                        });
                }
                else
                {
                    // Same per-network disconnect as the confirmed branch, sent without asking
                    // first.
                    for (int i = 0; i < WifiListConnect.Count; i++)
                    {
                        var wifiName = WifiListConnect[i].Name;
                        NLogHelper.LogDebug($"断开WIFI【{wifiName}】开始");
                        NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, result =>
                        {
                            if (result != null && result.IsSuccess)
                            {
                                BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Success, ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_DisconnectSuccess"));
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】成功");
                            }
                            else
                            {
                                NLogHelper.LogDebug($"断开WIFI【{wifiName}】失败");
                            }
                        });
                    }

                }
            }
            else
            {
                NLogHelper.LogDebug("断开连接,没有已连接的WIFI");
            }
        }

        public ICommand AddOtherWifi
        {
            get
            {
                return new DelegateCommand<object>(OnAddOtherWifi, arg => true);
            }
        }

        /// <summary>
        /// Opens the add-network window only when a device is selected. The device is handed to the
        /// window's view model before RegisterWifiConnectStateSubscription is called, which takes
        /// no device argument of its own.
        /// </summary>
        public void OnAddOtherWifi(object arg)
        {
            if (DeviceModel != null)
            {
                WiFiConnect win = new WiFiConnect()
                {
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight
                };
                var viewModel = (WiFiConnectVM)win.DataContext;
                viewModel.deviceMpdel = DeviceModel;
                viewModel.RegisterWifiConnectStateSubscription();
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                win.ShowDialog();
            }
            else
            {
                NLogHelper.LogInfo($"OnAddOtherWifi DeviceModel == null");
            }
        }
        #region 网络检测

        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoList
        {
            get => _networkDetectInfoList;
            set
            {
                // Runs only when a different collection instance is assigned; assigning the same
                // one does not re-subscribe. The old list and its rows are unhooked, the new ones
                // hooked.
                var oldList = _networkDetectInfoList;
                if (SetProperty(ref _networkDetectInfoList, value))
                {
                    // The previous list is unhooked even when the new value is null, so a
                    // discarded list no longer drives button state.
                    ClearNetworkDetectInfoListHandlers(oldList);
                    if (value == null)
                    {
                        return;
                    }
                    value.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
                    foreach (var network in value)
                    {
                        network.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                    }
                    // Button state is re-checked once, after every row of the new list is hooked.
                    // Assigning null skips this check.
                    CheckBtnEnable();
                }
            }
        }

        /// <summary>
        /// Counterpart of the hooking done in the setter; accepts null so the first assignment,
        /// with no old list, needs no special case.
        /// </summary>
        private void ClearNetworkDetectInfoListHandlers(ObservableCollection<NetworkDetectInfo>? list)
        {
            if (list == null)
            {
                return;
            }
            list.CollectionChanged -= NetworkDetectInfoList_CollectionChanged;
            foreach (var network in list)
            {
                network.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
            }
        }

        /// <summary>
        /// Keeps per-row PropertyChanged subscriptions in step with adds and removes. It then
        /// re-checks button state, so Add and Remove on the list already refresh it.
        /// </summary>
        private void NetworkDetectInfoList_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (NetworkDetectInfo oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (NetworkDetectInfo newItem in e.NewItems)
                {
                    newItem.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                }
            }

            CheckBtnEnable();
        }
        /// <summary>
        /// ValidError and other row properties do not reach CheckBtnEnable through this path.
        /// OnOperateEdit calls CheckBtnEnable itself after changing ValidError.
        /// </summary>
        private void NetworkDetectInfo_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // 仅处理特定的属性变化
            if (e.PropertyName == nameof(NetworkDetectInfo.Enable) ||
                e.PropertyName == nameof(NetworkDetectInfo.Address) ||
                 e.PropertyName == nameof(NetworkDetectInfo.IsURLEdit))
            {
                CheckBtnEnable();
            }
        }

        /// <summary>
        /// A plain notifying property. Unlike NetworkDetectInfoList, no collection or row events
        /// are hooked for it.
        /// </summary>
        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoListBack
        {
            get => _networkDetectInfoListBack;
            set => SetProperty(ref _networkDetectInfoListBack, value);
        }

        public NetworkDetectInfo SelectedNDInfo
        {
            get => _selectedNDInfo;
            set => SetProperty(ref _selectedNDInfo, value);
        }

        /// <summary>
        /// Index of the row the UI should focus. After deleting the last remaining row it becomes 0
        /// - 1 = -1.
        /// </summary>
        public int NewRowIndex
        {
            get => _newRowIndex;
            set => SetProperty(ref _newRowIndex, value);
        }

        public bool IsNDAddEnable
        {
            get => _isNDAddEnable;
            set => SetProperty(ref _isNDAddEnable, value);
        }
        /// <summary>
        /// This and the detection flags and message below are plain notifying properties with no
        /// side effects in their setters.
        /// </summary>
        public bool IsDetectionBtnEnabled
        {
            get { return _isDetectionBtnEnabled; }
            set
            {
                SetProperty(ref _isDetectionBtnEnabled, value);
            }
        }
        public bool IsDetectionBtnRotating
        {
            get { return _isDetectionBtnRotating; }
            set
            {
                SetProperty(ref _isDetectionBtnRotating, value);
            }
        }


        public bool IsDetectionLoading
        {
            get { return _isDetectionLoading; }
            set
            {
                SetProperty(ref _isDetectionLoading, value);
            }
        }
        public bool IsDetectionError
        {
            get { return _isDetectionError; }
            set
            {
                SetProperty(ref _isDetectionError, value);
            }
        }
        public string DetectionErrorMsg
        {
            get { return _DetectionErrorMsg; }
            set
            {
                SetProperty(ref _DetectionErrorMsg, value);
            }
        }

        public ICommand SelectChanged =>
            new DelegateCommand<object>(OnSelectChanged);

        /// <summary>
        /// Takes every row whose UUID differs from the selected row out of URL edit mode. The
        /// selected row's edit state is left as it is. Nothing happens when no row is selected.
        /// </summary>
        void OnSelectChanged(object obj)
        {
            if (SelectedNDInfo != null)
            {
                foreach (var item in NetworkDetectInfoList)
                {
                    if (item.UUID != SelectedNDInfo.UUID)
                    {
                        item.IsURLEdit = false;
                        NLogHelper.LogDebug($"非选中行置为非编辑状态");
                    }
                    else
                    {
                        NLogHelper.LogDebug($"选中行置为编辑状态???");
                    }
                }
            }
        }
        public ICommand GetInfo =>
            new DelegateCommand<object>(OnGetInfo, arg => true);

        /// <summary>
        /// obj is ignored; the work is delegated to LoadNetworkDetectInfo.
        /// </summary>
        public void OnGetInfo(object obj)
        {
            LoadNetworkDetectInfo();
        }
        /// <summary>
        /// 网络检测行的应用
        /// </summary>
        public ICommand ApplyND =>
            new DelegateCommand<object>(OnApplyND);
        /// <summary>
        /// obj is ignored; the work is delegated to SetNetDetectionInfo.
        /// </summary>
        private void OnApplyND(object obj)
        {
            SetNetDetectionInfo();
        }
        public ICommand OperateDelete =>
            new DelegateCommand<object>(OnOperateDelete, arg => true);
        /// <summary>
        /// 删除操作
        /// </summary>
        /// <param name="obj"></param>
        private void OnOperateDelete(object obj)
        {
            NLogHelper.LogDebug($"网络检测参数操作；参数：" + obj?.ToString());
            if (obj != null)
            {
                var selectedItem = obj as NetworkDetectInfo;
                if (selectedItem != null)
                {
                    // 删除选中项
                    NetworkDetectInfoList.Remove(selectedItem);

                    bool isOneEnable = false;
                    foreach (var network in NetworkDetectInfoList)
                    {
                        if (network.Enable)
                        {
                            isOneEnable = true;
                            break;
                        }
                    }
                    if (!isOneEnable && NetworkDetectInfoList.Count > 0)
                    {
                        NetworkDetectInfoList[0].Enable = true;
                    }
                    //是否能开启检测按钮状态
                    CheckBtnEnable();
                    // Focus moves to the last remaining row, or -1 when none are left.
                    NewRowIndex = NetworkDetectInfoList.Count - 1;
                }
            }
        }
        public ICommand OperateEdit =>
                    new DelegateCommand<object>(OnOperateEdit, arg => true || true);

        /// <summary>
        /// 编辑操作，将对应网络设置为可编辑状态
        /// </summary>
        /// <param name="obj"></param>
        void OnOperateEdit(object obj)
        {
            if (obj != null)
            {
                var selectedItem = obj as NetworkDetectInfo;
                if (selectedItem != null)
                {
                    foreach (var network in NetworkDetectInfoList)
                    {
                        //仅对类型为URl的地址改为可编辑状态
                        if (network.Type == 0)
                        {
                            if (network.UUID == selectedItem.UUID)
                            {
                                //无错误 并内容不为空
                                if (!network.ValidError && !string.IsNullOrEmpty(network.Address))
                                {
                                    // 切换编辑状态
                                    network.IsURLEdit = !network.IsURLEdit;
                                    NewRowIndex = NetworkDetectInfoList.IndexOf(network);
                                }
                                else
                                {
                                    network.ValidError = !network.IsValidURL(network.Address);
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug($"不可编辑:{network.UUID}-{network.Address}");
                        }
                    }
                    //是否能开启检测按钮状态
                    CheckBtnEnable();
                }
            }
        }
        public ICommand CheckUrl =>
            new DelegateCommand<object>(OnCheckUrl, arg => true || true);
        /// <summary>
        /// 检测操作
        /// </summary>
        /// <param name="obj"></param>
        void OnCheckUrl(object obj)
        {
            if (obj != null)
            {
                var selectedItem = obj as NetworkDetectInfo;
                if (selectedItem != null)
                {
                    var networkCheckView = new NetworkCheckView();
                    var dataContext = networkCheckView.DataContext as NetworkCheckViewModel;
                    if (dataContext != null)
                    {
                        _currentStatusAction = dataContext.CurrentStatusAction;
                        dataContext.SetStatus(_currentStatus);
                        dataContext.SetNetworkCheckInfo((int)selectedItem.Type, selectedItem.Address);
                        NLogHelper.LogInfo($"网络检测，当前状态为{_currentStatus},type={selectedItem.Type},address={selectedItem.Address}");
                    }
                    networkCheckView.ShowDialog();
                }
            }
        }
        public ICommand EnableND =>
            new DelegateCommand<object>(OnEnableND);
        /// <summary>
        /// 启用或关闭网络检测（UI前台控制），不涉及接口调用
        /// </summary>
        /// <param name="obj"></param>
        private void OnEnableND(object obj)
        {
            if (obj != null)
            {
                var selectedItem = obj as NetworkDetectInfo;
                if (selectedItem != null)
                {
                    bool isOneEnable = false;
                    foreach (var network in NetworkDetectInfoList)
                    {
                        if (network.Enable)
                        {
                            isOneEnable = true;
                            break;
                        }
                    }
                    if (!isOneEnable)
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_DetectionNeedOne"));

                        NLogHelper.LogDebug("启用或关闭网络检测,最少一个地址启用");
                        var list = NetworkDetectInfoList.FirstOrDefault(x => x.UUID == selectedItem.UUID);
                        if (list != null) list.Enable = true;
                        else
                        {
                            NLogHelper.LogDebug($"未找到选中项:{selectedItem.Address}");
                        }
                    }
                    //是否能开启检测按钮状态
                    CheckBtnEnable();
                }
            }
        }
        public ICommand AddNDInfo =>
            new DelegateCommand<object>(OnAddNDInfo);
        /// <summary>
        /// Appends a blank, enabled, deletable URL row (Type 0) already in edit mode, with a new
        /// UUID. Index is computed before any list is created: with 3 rows it is 3 + 1 = 4. With a
        /// null list the null count makes the sum null, so Index becomes 0.
        /// </summary>
        private void OnAddNDInfo(object obj)
        {
            var item = new NetworkDetectInfo()
            {
                Index = NetworkDetectInfoList?.Count + 1 ?? 0,
                Address = string.Empty,
                Enable = true,
                Type = 0,
                IsDelete = true,
                IsEdit = true,
                IsURLEdit = true,
                UUID = Guid.NewGuid(),
            };
            if (NetworkDetectInfoList == null)
            {
                // Assigning through the property hooks the new empty collection. The Add below
                // then hooks the row and re-checks button state through
                // NetworkDetectInfoList_CollectionChanged.
                NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
            }
            NetworkDetectInfoList.Add(item);


            //是否能开启检测按钮状态
            CheckBtnEnable();
            // The new row is always last, so focus goes to Count - 1.
            NewRowIndex = NetworkDetectInfoList.Count - 1;
        }
        #endregion
    }
}
