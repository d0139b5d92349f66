/*
 * Backs a device's network settings page. Selecting a device tree item binds that device to the
 * shared NetWorkService, clears the link flags and reloads every section: wired settings, 4G
 * visibility, AP settings, the Wi-Fi switch, a Wi-Fi list polling loop, network detection rows and
 * GPS data. It then subscribes to device_net pushes. Most sections keep an editable value beside a
 * "Back" copy of what the device last reported or accepted; apply buttons compare the two, and a
 * failed set rolls the editable value back. Changes that could cut the current connection ask for
 * confirmation first, and the WebSocket handlers registered under one tag are removed by serial
 * number on reselection or unload.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Threading;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.View.UserControlView;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Enum = Brireria.UI.Common.Enum;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 网络控制
    /// </summary>
    public class NetWorkPageVM : UiDeviceSelectedViewModel
    {
        /// <summary>GPS 与联网方式（device_net）的 WebSocket 订阅标记（卸载/切换时反注册）。</summary>
        private const string GpsWebSocketTag = "NetWorkPageVM";

        /// <summary>
        /// UI展示可见
        /// </summary>
        public bool IsNetworkPageVisible = false;

        /// <summary>
        /// Backing field for the selected tree item. It holds a TreeDeviceItemModel while a device
        /// is selected and null after a group is selected. Most load and apply methods below return
        /// early or do nothing while it is null.
        /// </summary>
        private TreeItemModel _deviceModel;

        /// <summary>
        /// 是否处于循环定时查询WIFI列表中
        /// </summary>
        public bool IsTimerrunning = false;

        /// <summary>
        /// Builds the fixed option lists before any device is selected, so DHCPSelect, Channel and
        /// ApPowerMode have items to bind. Assigning ChannelList through its setter also copies its
        /// first item into Channel and ChannelBack.
        /// </summary>
        public NetWorkPageVM() : base(false)
        {
            NLogHelper.LogDebug("网络控制VM构造");
            DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());
            ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            ApPowerModeList = new ObservableCollection<MemberValue>(GetApPowerModeType());
            WSGpsModel = new WSGpsInfo();
            // The initial detection collection comes from the field initializer, not from the
            // NetworkDetectInfoList setter, so its CollectionChanged handler must be attached
            // here. Without it, rows added to the first list would not rewire item handlers or
            // recompute the buttons.
            _networkDetectInfoList.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
        }

        /// <summary>
        /// Starts the load of every section in turn. Each call only issues its request and returns;
        /// results arrive later through callbacks, so sections fill in independently and in no
        /// fixed order. OnTimeGetWifiList starts the polling loop only when one is not already
        /// running.
        /// </summary>
        public void LoadData()
        {
            NLogHelper.LogDebug("网络控制初始化加载数据");
            LoadOnLineInfo();

            OnLoadFourG();
            onLoadAPInfo();
            OnLoadWIFI();
            OnTimeGetWifiList();
            LoadNetworkDetectInfo();
            LoadGPSInfo();
        }

        #region 设备选中


        public TreeItemModel DeviceModel
        {
            get => _deviceModel;
            set => SetProperty(ref _deviceModel, value);
        }

        /// <summary>
        /// The previous device's serial number is read before DeviceModel is replaced, because the
        /// unregister call needs it. Doing this after the assignment would remove the new device's
        /// handlers instead and leave the old ones registered.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            string oldSn = (DeviceModel as TreeDeviceItemModel)?.DeviceModel.Sn;
            UnregisterGpsWebSocketTopic(oldSn);
            // Clearing the not-installed flag lets the next module check decide afresh for the new
            // device, instead of keeping the previous device's greyed-out Wi-Fi area.
            ResetWifiModuleInstallState();
            NLogHelper.LogDebug("选中变更了，网络控制，当前选中是:" + model?.Name);
            if (model is TreeDeviceItemModel deviceModel)
            {
                DeviceModel = deviceModel;
                // NetWorkService is a single shared instance, and every Get/Set call below goes to
                // the device it holds. The device must therefore be set here before LoadData
                // issues any request.
                NetWorkService.Instance.SetDeviceModel(deviceModel.DeviceModel);
                // The previous device's link states are cleared until this device reports.
                IsWireConnected = false;
                IsWifiConnected = false;
                Is4GConnected = false;
                // Reloads every section for the new device, then registers the device_net handler
                // that drives IsWireConnected and Is4GConnected.
                LoadData();
                SubscribeNetState(deviceModel.DeviceModel.Sn);
            }
            else
            {
                NLogHelper.LogDebug("选中分组，网络控制，不处理:" + model?.Name);
                // For a group, the null DeviceModel makes loaders and apply commands return early.
                // Clearing IsTimerrunning lets the polling loop exit at the top of its next pass.
                DeviceModel = null;
                IsTimerrunning = false;
            }
        }

        #endregion

        /// <summary>
        /// Removes the current device's WebSocket handlers and stops the polling loop. The loop
        /// tests its flag only at the top of each pass, so one request already in flight can still
        /// complete and update the list after unload.
        /// </summary>
        public override void OnUnLoad()
        {
            string sn = (DeviceModel as TreeDeviceItemModel)?.DeviceModel.Sn;
            if (!string.IsNullOrEmpty(sn))
            {
                UnregisterGpsWebSocketTopic(sn);
            }

            base.OnUnLoad();
            NLogHelper.LogDebug("网络控制VM，卸载");
            IsTimerrunning = false;
        }

        /// <summary>
        /// 反注册 GPS WebSocket 订阅，避免重复创建网络控制 VM 后产生僵尸回调。
        /// </summary>
        private void UnregisterGpsWebSocketTopic(string sn)
        {
            // A null or empty serial number skips both unregister calls.
            if (string.IsNullOrEmpty(sn))
            {
                return;
            }

            // Both subscribe methods register with GpsWebSocketTag, so this pair removes the
            // gps_message handler and the device_net handler for that serial in one step.
            WebSocketManager.Instance.UnregisterTopicHandler(
                sn,
                MessageTopic.gps_message,
                GpsWebSocketTag);
            WebSocketManager.Instance.UnregisterTopicHandler(sn, MessageTopic.device_net, GpsWebSocketTag);
        }

        #region 选择wifi

        /// <summary>
        /// 定时查询wifi列表
        /// </summary>
        private static int _timersyscle = 5;

        /// <summary>
        /// 循环获取wifi列表信息定时器
        /// </summary>
        private void OnTimeGetWifiList()
        {
            // IsTimerrunning is both the guard against starting a second loop and the loop's stop
            // flag. OnUnLoad and a group selection clear it, and the next device selection starts
            // a fresh loop through LoadData.
            if (IsTimerrunning)
                return;
            IsTimerrunning = true;
            // Runs on a background task. Each pass fetches the list synchronously and hands it to
            // UpdateWiFiList, which moves the work to the UI thread. The pass then sleeps for
            // whatever remains of the _timersyscle-second period. Example: a request taking 1.3 s
            // gives a delay of round((5 − 1.3) × 1000) = 3700 ms; a request taking 6 s adds no
            // delay.
            TaskAsyncHelper.Run(() =>
            {
                while (IsTimerrunning)
                {
                    DateTime dtBegin = DateTime.Now;
                    var wifiRespond = NetWorkService.Instance.GetWifiListSync();
                    if (wifiRespond != null && wifiRespond.IsSuccess)
                    {
                        UpdateWiFiList(wifiRespond.Data.WifiList);
                        NLogHelper.LogDebug("获取WIFI列表接口返回【成功】:数量" + wifiRespond.Data.WifiList.Count);
                    }
                    else
                    {
                        NLogHelper.LogDebug("获取WIFI列表接口返回【失败】" + wifiRespond);
                    }
                    // If computing or waiting on the remaining delay throws, the catch falls back
                    // to a full _timersyscle-second wait, so the loop still pauses between
                    // requests.
                    try
                    {
                        double dInterval = DateTime.Now.Subtract(dtBegin).TotalSeconds;
                        if (dInterval < _timersyscle)
                        {
                            Task.Delay((int)Math.Round((_timersyscle - dInterval) * 1000)).Wait();
                        }
                    }
                    catch (Exception)
                    {
                        Task.Delay(_timersyscle * 1000).Wait();
                    }
                }

                // The returned true is only the task's result; nothing in this method reads it.
                return true;
            });

        }

        #endregion

        #region 有线

        #region 绑定信息
        /// <summary>
        /// Every property change passes through here after the base class raises it. Changes to
        /// wired fields recompute the wired Apply button, and changes to AP fields recompute the AP
        /// Apply button. The IsOnLineLoading and IsAPLoading guards skip the recomputation while a
        /// load fills the fields, so the button is not toggled by each intermediate assignment.
        /// </summary>
        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (!IsOnLineLoading)
            {
                if (e.PropertyName == "DHCPSelect" ||
                e.PropertyName == "Ip" ||
                e.PropertyName == "SubnetMask" ||
                e.PropertyName == "Gateway" ||
                e.PropertyName == "Dns" ||
                e.PropertyName == "DnsT"
                )
                {
                    // Without a device-reported baseline there is nothing to compare against, so
                    // Apply stays disabled.
                    if (EthernetConfigBack != null)
                    {
                        // Static mode (Mvalue other than 0) requires IP, mask and gateway to pass
                        // ValidHelper.IsValidIPParam before any change can be applied. DHCP mode
                        // (Mvalue 0) skips this check, and DNS fields are not checked here in
                        // either mode.
                        if (DHCPSelect.Mvalue != 0)
                        {
                            if (!ValidHelper.IsValidIPParam(Ip) ||
                               !ValidHelper.IsValidIPParam(SubnetMask) ||
                               !ValidHelper.IsValidIPParam(Gateway))
                            {
                                IsOnLineBtnEnabled = false;
                                return;
                            }
                        }
                        if (((DHCPSelect?.Mvalue == 0) != EthernetConfigBack.DHCPEnabled ||
                            Ip != EthernetConfigBack.IpAddress ||
                            SubnetMask != EthernetConfigBack.SubnetMask ||
                            Gateway != EthernetConfigBack.DefaultGateway ||
                            Dns != (EthernetConfigBack.Dns?.FirstOrDefault() ?? "") ||
                            DnsT != (EthernetConfigBack.Dns?.LastOrDefault() ?? "")))
                        {
                            IsOnLineBtnEnabled = true;
                        }
                        else
                        {
                            IsOnLineBtnEnabled = false;
                        }
                    }
                    else
                    {
                        IsOnLineBtnEnabled = false;
                    }
                }
            }
            // AP fields go through RefreshApApplyState, which also blocks Apply while a submit is
            // spinning.
            if (!IsAPLoading)
            {
                if (e.PropertyName == "Name" ||
                e.PropertyName == "PassWord" ||
                e.PropertyName == "IsApWallOpen" ||
                e.PropertyName == "IsAPOpen" ||
                e.PropertyName == "Channel" ||
                e.PropertyName == "ApPowerMode")
                {
                    RefreshApApplyState();
                }
            }
        }

        private bool _isParamEnabled = false;
        /// <summary>
        /// IP获取方式有线、无线切换启用状态
        /// </summary>
        public bool IsParamEnabled
        {
            get { return _isParamEnabled; }
            set { SetProperty(ref _isParamEnabled, value); }
        }

        private string _ip;
        /// <summary>
        /// IP值
        /// </summary>
        public string Ip
        {
            get { return _ip; }
            set { SetProperty(ref _ip, value); }
        }
        private string _subnetMask;
        /// <summary>
        /// 子网掩码
        /// </summary>
        public string SubnetMask
        {
            get { return _subnetMask; }
            set { SetProperty(ref _subnetMask, value); }
        }
        private string _gateway;
        /// <summary>
        /// 网关
        /// </summary>
        public string Gateway
        {
            get { return _gateway; }
            set { SetProperty(ref _gateway, value); }
        }
        private string _dns;
        /// <summary>
        /// Dns
        /// </summary>
        public string Dns
        {
            get { return _dns; }
            set { SetProperty(ref _dns, value); }
        }
        private bool _isIPEnabled;
        /// <summary>
        /// IP状态是否可编辑
        /// </summary>
        public bool IsIPEnabled
        {
            get { return _isIPEnabled; }
            set { SetProperty(ref _isIPEnabled, value); }
        }

        /// <summary>
        /// Last IP read back from the wired configuration. IsSpecificConnection compares the
        /// device's connection address with it when the device model has no IpBeans list.
        /// </summary>
        string lastIP;
        private string _dnsT;
        /// <summary>
        /// Dns1
        /// </summary>
        public string DnsT
        {
            get { return _dnsT; }
            set { SetProperty(ref _dnsT, value); }
        }
        private bool _isSupportMultiDns;
        /// <summary>
        /// 支持多Dns配置
        /// </summary>
        public bool IsSupportMultiDns
        {
            get { return _isSupportMultiDns; }
            set { SetProperty(ref _isSupportMultiDns, value); }
        }
        private bool _isOnLineBtnEnabled = true;
        /// <summary>
        /// 应用按钮禁用
        /// </summary>
        public bool IsOnLineBtnEnabled
        {
            get { return _isOnLineBtnEnabled; }
            set { SetProperty(ref _isOnLineBtnEnabled, value); }
        }

        private bool _isOnLineBtnRotating = false;
        /// <summary>
        /// 应用按钮禁用
        /// </summary>
        public bool IsOnLineBtnRotating
        {
            get { return _isOnLineBtnRotating; }
            set { SetProperty(ref _isOnLineBtnRotating, value); }
        }

        private bool _isOnLineLoading = false;
        /// <summary>
        /// 标题加载动画
        /// </summary>
        public bool IsOnLineLoading
        {
            get { return _isOnLineLoading; }
            set { SetProperty(ref _isOnLineLoading, value); }
        }
        private bool _isOnLineError = false;
        /// <summary>
        /// 是否显示无内容提示
        /// </summary>
        public bool IsOnLineError
        {
            get { return _isOnLineError; }
            set { SetProperty(ref _isOnLineError, value); }
        }

        private string _OnLineErrorMsg;
        /// <summary>
        /// 加载无内容提示
        /// </summary>
        public string OnLineErrorMsg
        {
            get { return _OnLineErrorMsg; }
            set { SetProperty(ref _OnLineErrorMsg, value); }
        }
        private ObservableCollection<MemberValue> _DHCPList;
        /// <summary>
        /// DHCP列表
        /// </summary>
        public ObservableCollection<MemberValue> DHCPList
        {
            get => _DHCPList;
            set => SetProperty(ref _DHCPList, value);
        }
        /// <summary>
        /// Always one of the two DHCPList items: Mvalue 0 means DHCP enabled and 1 means static,
        /// following the order built in GetDHCPList.
        /// </summary>
        private MemberValue _DHCPSelect;
        /// <summary>
        /// DHCP选中值
        /// </summary>
        public MemberValue DHCPSelect
        {
            get => _DHCPSelect;
            set => SetProperty(ref _DHCPSelect, value);
        }
        /// <summary>
        /// LoadOnLineInfo assigns the same read-back object here and to EthernetConfigBack; only
        /// EthernetConfigBack is replaced after a successful set.
        /// </summary>
        private EthernetConfiguration _ethernetConfig;
        /// <summary>
        /// 有线配置
        /// </summary>
        public EthernetConfiguration EthernetConfig
        {
            get => _ethernetConfig;
            set => SetProperty(ref _ethernetConfig, value);
        }

        /// <summary>
        /// Baseline that OnPropertyChanged compares the editable wired fields against. It is
        /// replaced by the sent configuration after a successful SetEthernetInfo.
        /// </summary>
        private EthernetConfiguration _ethernetConfigBack;
        /// <summary>
        /// 有线固化的配置
        /// </summary>
        public EthernetConfiguration EthernetConfigBack
        {
            get => _ethernetConfigBack;
            set => SetProperty(ref _ethernetConfigBack, value);
        }

        #endregion
        #region 功能事件
        /// <summary>
        /// Each read of the property builds a new DelegateCommand whose canExecute returns true, so
        /// the button's state comes from the bound flags rather than from the command. Most command
        /// properties below follow this pattern.
        /// </summary>
        public ICommand DHCPGet
        {
            get
            {
                return new DelegateCommand<Object>(OnDHCPGet, arg => true);
            }

        }

        public void OnDHCPGet(Object obj)
        {
            LoadOnLineInfo();
        }

        /// <summary>
        /// Reads the wired configuration and copies its first entry into the editable fields.
        /// IsOnLineLoading is set first so OnPropertyChanged ignores those assignments. The
        /// callback starts a task that binds on the dispatcher, then clears the loading flag and
        /// disables Apply, since the fields now match the device.
        /// </summary>
        private void LoadOnLineInfo()
        {
            if (DeviceModel != null)
            {
                IsOnLineError = false;
                OnLineErrorMsg = "";
                IsOnLineLoading = true;
                NetWorkService.Instance.GetEthernetInfo((result) =>
                {
                    Task.Factory.StartNew(() =>
                    {
                        // Dispatcher.Invoke blocks the task until binding finishes, so the loading
                        // flag below is cleared only after every field is set.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            NLogHelper.LogDebug("网络参数回读成功,tips:");
                            if (result != null && result.IsSuccess)
                            {
                                var data = result.Data.EthernetList.FirstOrDefault();
                                if (data != null)
                                {
                                    NLogHelper.LogDebug("网络参数回读成功，绑定界面控件");
                                    Dns = DnsT = Gateway = SubnetMask = Ip = "0.0.0.0";
                                    // Both properties refer to the same object, and the lines
                                    // below write the cleaned addresses back into it. The baseline
                                    // therefore holds "" wherever the device sent an invalid
                                    // address, and later comparisons use the cleaned values.
                                    EthernetConfig = EthernetConfigBack = data;
                                    string resolvedIp = ValidateIPv4OrEmpty(data.IpAddress, "first.IpAddress");
                                    string resolvedMask = ValidateIPv4OrEmpty(data.SubnetMask, "first.SubnetMask");
                                    string resolvedGateway = ValidateIPv4OrEmpty(data.DefaultGateway, "first.DefaultGateway");
                                    data.IpAddress = resolvedIp;
                                    data.SubnetMask = resolvedMask;
                                    data.DefaultGateway = resolvedGateway;
                                    Ip = lastIP = resolvedIp;
                                    SubnetMask = resolvedMask;
                                    Gateway = resolvedGateway;
                                    // With a single stored DNS entry, FirstOrDefault and
                                    // LastOrDefault return the same element, so Dns and DnsT both
                                    // show it. An empty array gives "" for both.
                                    Dns = ValidateIPv4OrEmpty(data.Dns.FirstOrDefault() ?? "", "first.Dns");
                                    DnsT = ValidateIPv4OrEmpty(data.Dns.LastOrDefault() ?? "", "first.DnsT");
                                    // First() is the DHCP entry (Mvalue 0) and Last() the static
                                    // entry (Mvalue 1). IsIPEnabled makes the address fields
                                    // editable only in static mode.
                                    DHCPSelect = data.DHCPEnabled ? DHCPList.First() : DHCPList.Last();
                                    IsIPEnabled = (DHCPSelect.Mvalue != 0);
                                    // This return leaves only the dispatcher delegate; the task
                                    // still clears the loading flags. When the reply succeeds but
                                    // lists no entry, nothing is bound and no error is shown.
                                    return;
                                }
                            }
                            else
                            {
                                IsOnLineError = true;
                                NLogHelper.LogDebug("获取有线失败");
                                // Code -1004 selects the no-response text; any other code, or a
                                // null result, selects the response-error text.
                                if (result?.Code == -1004)
                                {
                                    OnLineErrorMsg = "ScreenCtl_GetNoResponse".GetResource();
                                }
                                else
                                {
                                    OnLineErrorMsg = "ScreenCtl_GetResponseError".GetResource();
                                }
                            }
                        });
                        // These run on the task thread after Invoke returns, for success and
                        // failure alike, so Apply always ends up disabled after a read.
                        IsOnLineLoading = false;
                        IsOnLineBtnEnabled = false;
                    });
                });
            }
        }

        private static string ValidateIPv4OrEmpty(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 为空或空白");
                return "";
            }

            string trimmed = value.Trim();
            if (!IPAddress.TryParse(trimmed, out IPAddress address) ||
                address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 非 IPv4，value={value}");
                return "";
            }

            return trimmed;
        }
        public ICommand DHCPSet
        {
            get
            {
                return new DelegateCommand<Object>(OnDHCPSet, arg => true);
            }
        }

        /// <summary>
        /// In static mode, checks IP, mask and gateway one at a time and reports only the first
        /// invalid one. The DNS strings are not validated; they only pass through
        /// StringHelper.FixIPAddressEmptySegments. The request then carries a single Ethernet entry
        /// built from the fields.
        /// </summary>
        public void OnDHCPSet(Object obj)
        {
            if (DHCPSelect.Mvalue != 0)
            {
                if (!ValidHelper.IsValidIPParam(Ip))
                {
                    NLogHelper.LogDebug("IP参数不合法");
                    ResultBox.Instance.ShowResult(string.Format("ParameterError".GetResource(), "ScreenCtl_NetConfig_IP".GetResource()), Enum.ResultType.Error);
                    return;
                }
                if (!ValidHelper.IsValidIPParam(SubnetMask))
                {
                    NLogHelper.LogDebug("子网掩码参数不合法");
                    ResultBox.Instance.ShowResult(string.Format("ParameterError".GetResource(), "ScreenCtl_NetConfig_Mask".GetResource()), Enum.ResultType.Error);
                    return;
                }
                if (!ValidHelper.IsValidIPParam(Gateway))
                {
                    NLogHelper.LogDebug("网关参数不合法");
                    ResultBox.Instance.ShowResult(string.Format("ParameterError".GetResource(), "ScreenCtl_NetConfig_Gateway".GetResource()), Enum.ResultType.Error);
                    return;
                }
            }
            string Dns1 = StringHelper.FixIPAddressEmptySegments(Dns);
            string Dns2 = StringHelper.FixIPAddressEmptySegments(DnsT);
            EthernetListData ethernetCfg = new EthernetListData(new List<EthernetConfiguration>() {
                new EthernetConfiguration()
                {
                    // DHCPEnabled is true for list entry 0. The static address fields are still
                    // sent in DHCP mode, holding whatever they currently show.
                    DHCPEnabled = DHCPSelect.Mvalue == 0,
                    SubnetMask = SubnetMask,
                    IpAddress = Ip,
                    DefaultGateway = Gateway,
                    Dns = new string[]{Dns1,Dns2}
                }});
            if (DeviceModel != null)
            {
                // When IsSpecificConnection(0) asks for confirmation, the request is sent only
                // from the confirm callback of the modal dialog; cancelling just logs.
                if (IsSpecificConnection(0))
                {
                    ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                    {
                        SetEthernetInfo(ethernetCfg);
                    },
                    () =>
                    {
                        NLogHelper.LogDebug("用户取消有线");
                    });
                }
                else
                {
                    SetEthernetInfo(ethernetCfg);
                }
            }
            else
            {
                NLogHelper.LogDebug("未选中设备，无法设置网络参数");
            };
        }
        /// <summary>
        /// Shows the spinner and disables Apply while the request runs, and handles the reply with
        /// InvokeAsync on the dispatcher. On success the sent entry becomes the new baseline, so
        /// OnPropertyChanged sees no difference until the next edit. On failure Apply is re-enabled
        /// so the same values can be sent again.
        /// </summary>
        private void SetEthernetInfo(EthernetListData ethernetCfg)
        {
            IsOnLineBtnRotating = true;
            IsOnLineBtnEnabled = false;
            NetWorkService.Instance.SetEthernetInfo(ethernetCfg, (result) =>
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsOnLineBtnRotating = false;
                    if (result != null && result.IsSuccess)
                    {
                        NLogHelper.LogDebug("设置有线成功");
                        ResultBox.Instance.ShowResult("Debug_SetSuccessTip".GetResource());
                        // The new baseline is the object built from the fields, so later DNS
                        // comparisons use the fixed-up DNS strings rather than the raw field text.
                        EthernetConfigBack = ethernetCfg.EthernetList.First();
                    }
                    else
                    {
                        IsOnLineBtnEnabled = true;
                        NLogHelper.LogDebug("设置有线失败");
                        if (result?.Code == -1004)
                        {
                            ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
                        }
                    }
                });
            });
        }

        public ICommand IPChangedCommand
        {
            get
            {
                return new DelegateCommand<Object>(OnIPChanged, arg => true);
            }
        }

        /// <summary>
        /// Enables Apply directly, without the validation and baseline comparison that
        /// OnPropertyChanged performs.
        /// </summary>
        private void OnIPChanged(Object obj)
        {
            IsOnLineBtnEnabled = true;
            string newIPAddress = obj.ToString();
            NLogHelper.LogDebug("新的IP地址是: " + newIPAddress);
        }
        public ICommand MouseEnterCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>(OnMouseEnter, arg => true);
            }
        }

        public ICommand MouseLeaveCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>(OnMouseLeave, arg => true);
            }
        }

        private void OnMouseEnter(ScrollViewer scrollViewer)
        {
        }

        private void OnMouseLeave(ScrollViewer scrollViewer)
        {

        }

        /// <summary>
        /// The order matters: index 0 (Mvalue 0) is the DHCP option and index 1 (Mvalue 1) the
        /// static option, and LoadOnLineInfo picks them with First() and Last().
        /// </summary>
        public ObservableCollection<MemberValue> GetDHCPList()
        {
            return new ObservableCollection<MemberValue>()
            {
                new MemberValue{
                    Member =  "ScreenCtl_NetConfig_DHCPdynamicsIP".GetResource(),
                    Mvalue = 0},
                new MemberValue{
                    Member = "ScreenCtl_NetConfig_DHCPstaticIP".GetResource(),
                    Mvalue = 1}
            };
        }

        /// <summary>
        /// Option item used by every dropdown here. Member is the display text, Mvalue the integer
        /// sent to or compared with the device, and Svalue a string form filled only for channel
        /// entries. Its setters raise no change notifications, so editing an item in place does not
        /// refresh bindings.
        /// </summary>
        public class MemberValue
        {
            private string _member;
            private int _mvalue;
            private string _sValue;
            public string Member
            {
                get => _member;
                set { _member = value; }
            }
            public int Mvalue
            {
                get => _mvalue;
                set { _mvalue = value; }
            }
            public string Svalue
            {
                get => _sValue;
                set { _sValue = value; }
            }
        }


        #endregion

        #endregion

        #region 无线AP设置

        #region 绑定信息

        /// <summary>
        /// Last successfully read AP account. Its Suffix is copied into _suffix and sent back
        /// unchanged with the next account update.
        /// </summary>
        private WifiApDescription _apInfo;

        private string _suffix;

        private bool _pwdVisable = false;
        /// <summary>
        /// 密码是否可显示
        /// </summary>
        public bool PWDVisable
        {
            get { return _pwdVisable; }
            set { SetProperty(ref _pwdVisable, value); }
        }

        #region AP名称

        private string _name;
        /// <summary>
        /// AP可连接名称
        /// </summary>
        public string Name
        {
            get { return _name; }
            set {
                // A value whose trimmed UTF-8 encoding exceeds 32 bytes is ignored, and the
                // property keeps its old value. Example: 11 three-byte characters make 33 bytes
                // and are rejected; 10 make 30 bytes and are accepted.
                if (System.Text.Encoding.UTF8.GetBytes(value.Trim()).Length > 32)
                {
                    return;
                }
                SetProperty(ref _name, value);
            }
        }
        private string _nameBack;
        /// <summary>
        /// AP可连接名称备份
        /// </summary>
        public string NameBack
        {
            get { return _nameBack; }
            set { SetProperty(ref _nameBack, value); }
        }
        private string _passWord;
        /// <summary>
        /// AP可连接密码
        /// </summary>
        public string PassWord
        {
            get { return _passWord; }
            set {
                // A value containing any character outside printable ASCII (U+0020 to U+007E) is
                // ignored. Spaces and all symbols in that range pass here; the stricter length and
                // character rules are checked in OnApply.
                if (RegexHelper.IsTryMatch(value, @"[^\u0020-\u007E]", RegexOptions.None))
                {
                    return;
                }
                SetProperty(ref _passWord, value);
            }
        }
        private string _passWordBack;
        /// <summary>
        /// AP可连接密码备份
        /// </summary>
        public string PassWordBack
        {
            get { return _passWordBack; }
            set { SetProperty(ref _passWordBack, value); }
        }

        private bool _isAPOpen = true;
        /// <summary>
        /// AP开关
        /// </summary>
        public bool IsAPOpen
        {
            get { return _isAPOpen; }
            set { SetProperty(ref _isAPOpen, value); }
        }

        private bool _isAPOpenBack = true;
        /// <summary>
        /// AP开关备份
        /// </summary>
        public bool IsAPOpenBack
        {
            get { return _isAPOpenBack; }
            set { SetProperty(ref _isAPOpenBack, value); }
        }

        #endregion

        #region AP隔离

        private bool _isApWallOpen;
        /// <summary>
        /// AP隔离开关
        /// </summary>
        public bool IsApWallOpen
        {
            get { return _isApWallOpen; }
            set { SetProperty(ref _isApWallOpen, value); }
        }

        private bool _isApWallOpenBack;
        /// <summary>
        /// AP隔离开关备份
        /// </summary>
        public bool IsApWallOpenBack
        {
            get { return _isApWallOpenBack; }
            set { SetProperty(ref _isApWallOpenBack, value); }
        }

        #endregion

        #region 信道

        private ObservableCollection<MemberValue> _channelList;
        /// <summary>
        /// AP信道选项列表
        /// </summary>
        public ObservableCollection<MemberValue> ChannelList
        {
            get { return _channelList; }
            set {
                // Whenever a different list is assigned, Channel and ChannelBack both move to its
                // first item, which is the auto entry in both list builders. A caller that wants
                // another selection must set Channel afterwards, as TryApplyDeferredApChannel
                // does.
                if (SetProperty(ref _channelList, value))
                {
                    Channel = ChannelBack = _channelList.First();
                }
            }
        }
        private MemberValue _channel;
        /// <summary>
        /// 选中的AP信道
        /// </summary>
        public MemberValue Channel
        {
            get { return _channel; }
            set { SetProperty(ref _channel, value); }
        }
        private MemberValue _channelBack;
        /// <summary>
        /// 选中的AP信道备份
        /// </summary>
        public MemberValue ChannelBack
        {
            get { return _channelBack; }
            set { SetProperty(ref _channelBack, value); }
        }

        private bool _isChannelDisplay;
        /// <summary>
        /// AP信道显示控制
        /// </summary>
        public bool IsChannelDisplay
        {
            get { return _isChannelDisplay; }
            set { SetProperty(ref _isChannelDisplay, value); }
        }

        #endregion

        #region AP功率模式

        bool _IsApPowerDisplay = false;
        public bool IsApPowerDisplay
        {
            get { return _IsApPowerDisplay; }
            set { SetProperty(ref _IsApPowerDisplay, value); }
        }

        private ObservableCollection<MemberValue> _apPowerModeList;
        /// <summary>
        /// AP功率模式列表
        /// </summary>
        public ObservableCollection<MemberValue> ApPowerModeList
        {
            get { return _apPowerModeList; }
            set { SetProperty(ref _apPowerModeList, value); }
        }
        private MemberValue _apPowerMode;
        /// <summary>
        /// AP功率模式
        /// </summary>
        public MemberValue ApPowerMode
        {
            get { return _apPowerMode; }
            set { SetProperty(ref _apPowerMode, value); }
        }
        private MemberValue _apPowerModeBack;
        /// <summary>
        /// AP功率模式备份
        /// </summary>
        public MemberValue ApPowerModeBack
        {
            get { return _apPowerModeBack; }
            set { SetProperty(ref _apPowerModeBack, value); }
        }

        #endregion

        #region UI功能

        private bool _isAPBtnEnabled = true;
        /// <summary>
        /// 应用按钮禁用
        /// </summary>
        public bool IsAPBtnEnabled
        {
            get { return _isAPBtnEnabled; }
            set { SetProperty(ref _isAPBtnEnabled, value); }
        }

        private bool _isAPBtnRotating = false;
        /// <summary>
        /// 应用按钮旋转
        /// </summary>
        public bool IsAPBtnRotating
        {
            get { return _isAPBtnRotating; }
            set { SetProperty(ref _isAPBtnRotating, value); }
        }

        private bool _isAPLoading = false;
        /// <summary>
        /// AP加载提示
        /// </summary>
        public bool IsAPLoading
        {
            get { return _isAPLoading; }
            set { SetProperty(ref _isAPLoading, value); }
        }
        private bool _isAPError = false;
        /// <summary>
        /// 是否显示无内容提示
        /// </summary>
        public bool IsAPError
        {
            get { return _isAPError; }
            set { SetProperty(ref _isAPError, value); }
        }

        private string _APErrorMsg;
        /// <summary>
        /// 加载无内容提示
        /// </summary>
        public string APErrorMsg
        {
            get { return _APErrorMsg; }
            set { SetProperty(ref _APErrorMsg, value); }
        }

        /// <summary>
        /// When the device supports a channel list, the list request and the AP account request run
        /// in parallel. These fields hold whatever arrives first: the built list, the channel id
        /// from the account read, and whether that read has finished and succeeded.
        /// TryApplyDeferredApChannel combines them once both are present.
        /// </summary>
        private ObservableCollection<MemberValue> _deferredApChannelList;
        private int? _deferredApChannelId;
        private bool _deferredApChannelApInfoReceived;
        private bool _deferredApChannelApInfoSuccess;
        private bool _useDeferredApChannelBinding;

        #endregion

        #endregion

        #region 加载和功能
        /// <summary>
        /// 获取AP信息加载动画控制
        /// </summary>
        int _loadingCount = 0;

        public bool _isSettingPassword = false;

        /// <summary>
        /// Hides the password and marks AP loading, then runs LoadApInfoCore only when the Wi-Fi
        /// module check reports the module present or the device does not support the check. When
        /// the module is reported missing, loading ends and no AP values are read.
        /// </summary>
        public void onLoadAPInfo()
        {
            PWDVisable = false;
            if (DeviceModel == null) return;
            IsAPError = false;
            IsAPLoading = true;

            BeginWifiModuleDetection(() => LoadApInfoCore(), true);
        }

        /// <summary>
        /// Clears every pending channel field, including the mode flag, so a fresh load cannot mix
        /// in values from the previous device or load.
        /// </summary>
        private void ResetDeferredApChannelBinding()
        {
            _deferredApChannelList = null;
            _deferredApChannelId = null;
            _deferredApChannelApInfoReceived = false;
            _deferredApChannelApInfoSuccess = false;
            _useDeferredApChannelBinding = false;
        }

        /// <summary>
        /// The first item is the auto entry carrying the device's AutoChannel number, followed by
        /// each reported channel except the one equal to AutoChannel. Example: AutoChannel 13 and
        /// Result {1, 6, 13} give [auto(13), 1, 6]. A null Result gives only the auto entry.
        /// </summary>
        private ObservableCollection<MemberValue> BuildApChannelMemberValues(Brireria.Core.Device.Control.NetWork.model.ChannelList channelListData)
        {
            var list = new ObservableCollection<MemberValue>();

            list.Add(new MemberValue
            {
                Member = "ScreenCtl_APauto".GetResource(),
                Svalue = channelListData.AutoChannel.ToString(),
                Mvalue = channelListData.AutoChannel
            });

            if (channelListData.Result != null)
            {
                foreach (var channelData in channelListData.Result)
                {
                    if (channelData.ApChannel != channelListData.AutoChannel)
                        list.Add(new MemberValue
                        {
                            Member = channelData.ApChannel.ToString(),
                            Svalue = channelData.ApChannel.ToString(),
                            Mvalue = channelData.ApChannel
                        });
                }
            }

            return list;
        }

        /// <summary>
        /// On a failed or empty reply, the fixed list from GetChannelList is used, so the dropdown
        /// still has options.
        /// </summary>
        private void OnDeferredApChannelListResult(ResultData<Brireria.Core.Device.Control.NetWork.model.ChannelList> result)
        {
            if (result != null && result.IsSuccess && result.Data != null)
            {
                NLogHelper.LogDebug("获取信道列表成功");
                _deferredApChannelList = BuildApChannelMemberValues(result.Data);
            }
            else
            {
                NLogHelper.LogDebug("获取信道列表失败");
                _deferredApChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            }

            TryApplyDeferredApChannel();
        }

        /// <summary>
        /// Called from both the list callback and the account callback; it acts only when the list
        /// is present and the account read has finished, so whichever arrives second completes the
        /// binding. It installs the list, which resets Channel to the first item, and then, if the
        /// read succeeded, selects the item whose Mvalue equals the device's channel id, falling
        /// back to the first item. Example: id 6 with [auto(13), 1, 6] selects "6"; id 9 falls back
        /// to auto.
        /// </summary>
        private void TryApplyDeferredApChannel()
        {
            if (!_useDeferredApChannelBinding || _deferredApChannelList == null || !_deferredApChannelApInfoReceived)
            {
                return;
            }

            ChannelList = _deferredApChannelList;

            if (_deferredApChannelApInfoSuccess && _deferredApChannelId.HasValue)
            {
                var selected = ChannelList.FirstOrDefault(x => x.Mvalue == _deferredApChannelId.Value)
                    ?? ChannelList.FirstOrDefault();
                ChannelBack = selected;
                Channel = selected;
            }

            // Clearing the pending values makes any later call return at the guard above, while
            // _useDeferredApChannelBinding stays set until the next reset.
            _deferredApChannelList = null;
            _deferredApChannelId = null;
            _deferredApChannelApInfoReceived = false;
            _deferredApChannelApInfoSuccess = false;
        }

        /// <summary>
        /// Resets the load counter and pending channel state and decides whether channels come from
        /// the device. It then issues four reads (account, AP switch, isolation, power), raising
        /// _loadingCount before each. Every result handler lowers it, and the handler that brings
        /// it to zero clears IsAPLoading.
        /// </summary>
        private void LoadApInfoCore()
        {
            if (DeviceModel == null)
            {
                return;
            }

            _loadingCount = 0;
            ResetDeferredApChannelBinding();
            _useDeferredApChannelBinding =
                DeviceModel is TreeDeviceItemModel treeDevice &&
                treeDevice.DeviceModel.SFConfig?.ConfigInfo.Network.IsSupportChannelList == true;

            if (_useDeferredApChannelBinding)
            {
                NetWorkService.Instance.GetChannelList(OnDeferredApChannelListResult);
            }

            // Reads the service's device rather than DeviceModel; OnTreeItemSelectChanged sets
            // both to the same device before loading.
            IsApPowerDisplay = NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.ApPower == true;

            // The count is raised just before each request so the matching handler's decrement
            // balances it; after the fourth increment it holds 4 if no reply has arrived yet.
            IncrementLoadingCount();
            NetWorkService.Instance.GetWifiApAccount((info) =>
            {
                OnGetApInfoResult(info);
            });
            IncrementLoadingCount();
            NetWorkService.Instance.GetApStatu((info) =>
            {
                OnGetApStatuResult(info);
            });
            IncrementLoadingCount();
            NetWorkService.Instance.GetApWallStatu((info) =>
            {
                OnGetApWallStatuResult(info);
            });
            IncrementLoadingCount();
            NetWorkService.Instance.GetApPowerInfo(info =>
            {
                OnGetApPowerInfoResult(info);
            });
            // Apply starts disabled; RefreshApApplyState re-enables it once a field differs from
            // its Back copy after loading.
            IsAPBtnEnabled = false;
        }

        void IncrementLoadingCount()
        {
            _loadingCount++;
        }

        void DecrementLoadingCount()
        {
            // When the count reaches zero or below, loading ends and Apply is disabled, since
            // freshly loaded fields equal their Back copies. Example: four replies take the count
            // from 4 to 3, 2, 1 and 0, and only the fourth clears IsAPLoading.
            _loadingCount--;
            if (_loadingCount <= 0)
            {
                IsAPLoading = false;
                IsAPBtnEnabled = false;
            }
        }
        /// <summary>
        /// 获取AP功率信息结果
        /// </summary>
        /// <param name="info"></param>
        private void OnGetApPowerInfoResult(ResultData<ApPowerInfo> info)
        {
            // Success is judged by Data being present rather than by IsSuccess. A reported value
            // that matches no list entry makes both properties null, and HasApPowerChanges then
            // reports no power change. On failure mode 0, the first list entry, is assumed.
            if (info != null && info.Data != null)
            {
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == info.Data.value);
                NLogHelper.LogDebug("获取AP功率信息成功");
            }
            else
            {
                ApPowerModeBack = ApPowerMode = ApPowerModeList.FirstOrDefault(x => x.Mvalue == 0);
                NLogHelper.LogDebug("获取AP功率信息失败");
            }
            DecrementLoadingCount();
        }
        /// <summary>
        /// 获取AP隔离状态结果
        /// </summary>
        /// <param name="obj"></param>
        private void OnGetApWallStatuResult(ResultData<ApWallStatu> obj)
        {
            if (obj != null && obj.IsSuccess)
            {
                // Setting both together leaves no pending isolation change; a failed read shows
                // isolation off.
                IsApWallOpenBack = IsApWallOpen = obj.Data.state;
                NLogHelper.LogDebug("获取AP隔离状态成功");
            }
            else
            {
                IsApWallOpenBack = IsApWallOpen = false;
                NLogHelper.LogDebug("获取AP隔离状态失败");
            }
            DecrementLoadingCount();
        }
        /// <summary>
        /// 获取AP状态结果
        /// </summary>
        /// <param name="info"></param>
        private void OnGetApStatuResult(ResultData<APStatu> info)
        {
            if (info != null && info.IsSuccess)
            {
                // A failed status read shows the AP as off, with its Back copy matching so no
                // change is pending.
                IsAPOpen = IsAPOpenBack = info.Data.enable;
                NLogHelper.LogDebug("获取AP状态成功:" + IsAPOpen);
            }
            else
            {
                IsAPOpen = IsAPOpenBack = false;
                NLogHelper.LogDebug("获取AP状态失败");
            }
            DecrementLoadingCount();
        }
        /// <summary>
        /// 获取AP信息结果
        /// </summary>
        /// <param name="info"></param>
        private void OnGetApInfoResult(ResultData<WifiApDescription> info)
        {
            // Copies name and password into both the editable and Back properties so
            // HasApAccountChanges starts out false, and keeps the suffix for the next update.
            if (info != null && info.IsSuccess)
            {
                _isSettingPassword = true;
                _apInfo = info.Data;
                NameBack = Name = _apInfo.AliasName;
                PassWordBack = PassWord = _apInfo.Password;
                _suffix = _apInfo.Suffix;
                // In deferred mode the channel id is stored and handed to
                // TryApplyDeferredApChannel. Otherwise it is matched against the current
                // ChannelList, and an id with no matching item leaves both Channel and ChannelBack
                // null.
                if (_useDeferredApChannelBinding)
                {
                    _deferredApChannelId = info.Data.ChannelId;
                    _deferredApChannelApInfoSuccess = true;
                    _deferredApChannelApInfoReceived = true;
                    TryApplyDeferredApChannel();
                }
                else
                {
                    ChannelBack = Channel = ChannelList?.FirstOrDefault(x => x.Mvalue == info.Data.ChannelId);
                }
                NLogHelper.LogDebug("获取AP信息成功");
                _isSettingPassword = false;
            }
            else
            {
                // A failed account read shows the AP as off and tells the deferred binder that the
                // read finished without a channel, so the device's channel list is still
                // installed.
                IsAPOpen = false;
                NLogHelper.LogDebug("获取AP信息解析失败");
                if (_useDeferredApChannelBinding)
                {
                    _deferredApChannelApInfoReceived = true;
                    _deferredApChannelApInfoSuccess = false;
                    TryApplyDeferredApChannel();
                }
            }
            DecrementLoadingCount();
        }

        /// <summary>
        /// AP开关
        /// </summary>
        public ICommand APStatuOper
        {
            get
            {
                return new DelegateCommand<object>((obj) =>
                {
                    OnAPStatuOper(obj);
                }, arg => true);
            }
        }

        /// <summary>
        /// The toggle has already changed IsAPOpen through binding, so this sends the new value.
        /// When IsSpecificConnection(1) asks for confirmation, cancelling flips IsAPOpen back to
        /// undo the toggle.
        /// </summary>
        private void OnAPStatuOper(object obj)
        {
            if(DeviceModel != null){
                if (IsSpecificConnection(1))
                {
                    ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                    {
                        NLogHelper.LogDebug("用户确认更改Wi-Fi");
                        NetWorkService.Instance.SetApStatu(new APStatu()
                        {
                            enable = IsAPOpen
                        }, (result) =>
                        {
                            OnSetAPStatuResult(result);
                        });
                    },
                    () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi");
                        IsAPOpen = !IsAPOpen;
                    });
                }
                else
                {
                    NetWorkService.Instance.SetApStatu(new APStatu()
                    {
                        enable = IsAPOpen
                    }, (result) =>
                    {
                        OnSetAPStatuResult(result);
                    });
                }
            }
            else
            {
                NLogHelper.LogDebug("未选中设备，无法设置AP开关");
            }
        }
        /// <summary>
        /// 设置AP开关结果
        /// </summary>
        /// <param name="obj"></param>
        private void OnSetAPStatuResult(brireria.Core.Device.Model.Protocol.ResultData<brireria.Core.Device.Control.NetWork.APStatu> obj)
        {
			// Success records the new state in IsAPOpenBack; failure flips IsAPOpen back to undo
			// the toggle. A module-not-existed code shows only the sub-board message; otherwise
			// -1004 selects the timeout text and any other code the generic error text.
			if (obj != null && obj.IsSuccess)
			{
				NLogHelper.LogDebug("设置AP开关成功:" + IsAPOpen);
				IsAPOpenBack = IsAPOpen;
				RefreshApApplyState();
			}
			else
			{
                NLogHelper.LogDebug("设置AP开关失败");
				IsAPOpen = !IsAPOpen;
				if (TryShowWifiSubBoardApplyFailed(obj?.Code ?? 0))
				{
					return;
				}
				if (obj?.Code == -1004)
				{
					ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
				}
				else
				{
					ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
				}
			}
        }

        /// <summary>
        /// AP隔离开关
        /// </summary>
        public ICommand ApWallStatuOper
        {
            get
            {
                return new DelegateCommand<object>((obj) =>
                {
                    OnApWallStatuOper(obj);
                }, arg => true);
            }
        }

        /// <summary>
        /// Same flow as the AP switch: the binding has already changed IsApWallOpen, confirmation
        /// follows IsSpecificConnection(1), and cancelling flips the value back.
        /// </summary>
        private void OnApWallStatuOper(object obj)
        {
            if (IsSpecificConnection(1))
            {
                ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                {
                    NLogHelper.LogDebug("用户确认更改AP隔离状态");
                    NetWorkService.Instance.SetApWallStatu(new ApWallStatu() { state = IsApWallOpen }, OnSetAPWallStatuResult);
                },
                () =>
                {
                    NLogHelper.LogDebug("用户取消更改AP隔离状态");
                    IsApWallOpen = !IsApWallOpen;
                });
            }else{
                NetWorkService.Instance.SetApWallStatu(new ApWallStatu() { state = IsApWallOpen }, OnSetAPWallStatuResult);
            }

        }
        /// <summary>
        /// 设置AP隔离开关结果
        /// </summary>
        /// <param name="obj"></param>
        private void OnSetAPWallStatuResult(ResultData<ApWallStatu> obj)
        {
            // Success records the new state in IsApWallOpenBack; failure flips IsApWallOpen back
            // and chooses the message in the same order as the AP switch result.
            if (obj != null && obj.IsSuccess)
            {
                NLogHelper.LogDebug("设置AP隔离状态成功:" + IsApWallOpen);
                IsApWallOpenBack = IsApWallOpen;
            }
            else
            {
                NLogHelper.LogDebug("设置AP隔离状态失败");
                IsApWallOpen = !IsApWallOpen;
				if (TryShowWifiSubBoardApplyFailed(obj?.Code ?? 0))
				{
					return;
				}
				if (obj?.Code == -1004)
                {
                    ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
                }
                else
                {
                    ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
                }

            }
        }

        /// <summary>
        /// 应用按钮
        /// </summary>
        public ICommand Apply
        {
            get
            {
                return new DelegateCommand<object>(OnApply, arg => true);
            }
        }

        private bool HasApAccountChanges()
        {
            // Strings are compared by value and channels by Mvalue. Null channels on both sides
            // count as equal, while null on only one side counts as a change.
            return Name != NameBack ||
                   PassWord != PassWordBack ||
                   Channel?.Mvalue != ChannelBack?.Mvalue;
        }

        private bool HasApPowerChanges()
        {
            // Reports a change only when both selections exist and their Mvalue differs, so a null
            // selection on either side never triggers a power update.
            return ApPowerMode != null &&
                   ApPowerModeBack != null &&
                   ApPowerMode.Mvalue != ApPowerModeBack.Mvalue;
        }

        private void RefreshApApplyState()
        {
            // Apply stays off while loading or while a submit is spinning, even when fields
            // differ.
            IsAPBtnEnabled = !IsAPLoading && !IsAPBtnRotating && (HasApAccountChanges() || HasApPowerChanges());
        }

        private static void UpdateApUi(Action update)
        {
            // Runs the update at once on the UI thread, otherwise posts it at Background priority.
            // The service callbacks in SetAPInfo go through here so bound properties change on the
            // UI thread.
            if (UiDispatcherProvider.IsOnUiThread())
            {
                update();
                return;
            }

            UiDispatcherProvider.Post(update, Base.Threading.UiDispatchPriority.Background);
        }

        /// <summary>
        /// Works out which of two independent updates are needed (account and power), validates
        /// them, asks for confirmation and then calls SetAPInfo. It refuses to run while loading or
        /// while a previous submit is spinning.
        /// </summary>
        public void OnApply(object obj)
        {
            if (DeviceModel == null || IsAPLoading || IsAPBtnRotating)
            {
                return;
            }

            bool setAccount = HasApAccountChanges();
            bool setPower = HasApPowerChanges();
            if (!setAccount && !setPower)
            {
                RefreshApApplyState();
                return;
            }

            if (setAccount)
            {
                // The name may hold letters, digits, combining marks, spaces and the symbols
                // ~!@#$^&-_+= and the dot, with at least one character. Example: "Lobby AP-1"
                // passes; "AP%1" fails because % is not in the name set.
                var regex = new Regex(@"^[\p{L}\p{N}\p{M} ~!@#\$^&\-_+=.]+$", RegexOptions.None, TimeSpan.FromSeconds(1));
                var isMatch = regex.IsTryMatch(Name.Trim());
                if (!isMatch)
                {
                    NLogHelper.LogError("AP名称校验失败");
                    ResultBox.Instance.ShowResult("CommonRenameFailed4".GetResource(), Enum.ResultType.Error);
                    return;
                }

                // Password rules run only when the password changed, so an unchanged stored
                // password is not re-checked. The first test allows any 8 to 24 characters. The
                // second requires a letter, a digit and one of ~!@#$%^&*-_+=, with nothing else.
                // Example: "abc12345" passes length but fails the second test (no symbol);
                // "abc123#x" passes both; any space fails the second.
                if (PassWord != PassWordBack)
                {
                    // This string is only inserted into the error text; the regex below is what
                    // enforces the symbol set.
                    string passwordRule = "~ ! @ # $ % ^ & * - _ + =";
                    regex = new Regex(@"^.{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1));
                    isMatch = regex.IsTryMatch(PassWord);
                    if (!isMatch)
                    {
                        NLogHelper.LogError("AP密码长度校验失败");
                        ResultBox.Instance.ShowResult("ScreenCtl_APPWDLength".GetResource(), Enum.ResultType.Error);
                        return;
                    }

                    regex = new Regex(@"^(?=.*[A-Za-z])(?=.*\d)(?=.*[~!@#$%^&*\-_+=])[A-Za-z\d~!@#$%^&*\-_+=]{8,24}$", RegexOptions.None, TimeSpan.FromSeconds(1));
                    isMatch = regex.IsTryMatch(PassWord);
                    if (!isMatch)
                    {
                        NLogHelper.LogError("AP密码数据校验失败");
                        ResultBox.Instance.ShowResult(string.Format("ScreenCtl_APPWDrule".GetResource(), passwordRule), Enum.ResultType.Error);
                        return;
                    }
                }

                // The trimmed name is stored before sending; the setter raises a change that
                // re-runs RefreshApApplyState.
                Name = Name.Trim();
            }

            // The device is captured before the modal dialogs; if the selection changes while one
            // is open, the check below drops the apply.
            var trackedDevice = DeviceModel;
            if (setPower)
            {
                // ShowDialogWindow shows the dialog with ShowDialog, which blocks until it closes,
                // so confirmed holds the user's choice when it is tested. A null cancel callback
                // means cancelling just leaves it false. A power change asks for confirmation
                // every time, not only for specific connections.
                bool confirmed = false;
                ShowDialogWindow(DialogType.WithImage, "ScreenCtl_WIFIChangeWarning".GetResource(), "APPowerSwitchWarningTips".GetResource(), () =>
                {
                    confirmed = true;
                }, null);
                if (!confirmed)
                {
                    return;
                }
            }

            // An account change asks for confirmation only when IsSpecificConnection(1) says so.
            if (setAccount && IsSpecificConnection(1))
            {
                bool confirmed = false;
                ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                {
                    confirmed = true;
                }, null);
                if (!confirmed)
                {
                    return;
                }
            }

            if (!ReferenceEquals(trackedDevice, DeviceModel))
            {
                return;
            }

            SetAPInfo(setAccount, setPower);
        }

        /// <summary>
        /// 设置AP配置（账号与功率解耦）
        /// </summary>
        private void SetAPInfo(bool setAccount, bool setPower)
        {
            // Sends the power update first and the account update after it, chained: the account
            // request goes out only after a successful power step. Each step checks that both
            // DeviceModel and the service's device are still the ones captured here; if either
            // changed, the result is dropped without a message. IsAPBtnRotating blocks a second
            // submit while one is running.
            if (!setAccount && !setPower)
            {
                return;
            }
            if (IsAPBtnRotating)
            {
                return;
            }
            var target = DeviceModel;
            var service = NetWorkService.Instance;
            var device = service.DeviceModel;
            if (target == null || device == null)
            {
                return;
            }

            // Channel and power are copied into new items holding only Mvalue, so later edits do
            // not alter what is sent. These copies become ChannelBack and ApPowerModeBack on
            // success; they have no display text, but comparisons use Mvalue only.
            var channel = Channel == null
                ? null
                : new MemberValue { Mvalue = Channel.Mvalue };
            var power = ApPowerMode == null
                ? null
                : new MemberValue { Mvalue = ApPowerMode.Mvalue };
            // ChannelId falls back to 0 when no channel is selected, and the suffix from the last
            // read is sent back unchanged.
            var account = new WifiApDescription(Name, PassWord)
            {
                ChannelId = channel?.Mvalue ?? 0,
                Suffix = _suffix
            };

            // Shared finish for every path: it stops the spinner and refreshes Apply, then shows a
            // message only if the device is unchanged. Failures check the module-not-existed code
            // first, then map -1004, 3 and 72 to their own resource keys, and any other code to
            // the generic one. Example: code 72 shows the PureSymbolsNotAllowed text.
            void OnDone(ResultData<object> result)
            {
                IsAPBtnRotating = false;
                RefreshApApplyState();

                if (!ReferenceEquals(target, DeviceModel) ||
                    !ReferenceEquals(device, service.DeviceModel))
                {
                    return;
                }

                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置AP信息成功");
                    ResultBox.Instance.ShowResult("Debug_SetSuccessTip".GetResource());
                }
                else
                {
                    NLogHelper.LogDebug("设置AP信息失败");
                    if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                    {
                        return;
                    }
                    var resourceKey = result?.Code switch
                    {
                        -1004 => "ScreenCtl_SetErrorTimeout",
                        3 => "ApNameLengthExceedsLimit",
                        72 => "PureSymbolsNotAllowed",
                        _ => "ScreenCtl_SetReturnErrorCode"
                    };
                    ResultBox.Instance.ShowResult(resourceKey.GetResource(), Enum.ResultType.Error);
                }
            }

            // Runs the account step that follows the power step. If the device changed, it only
            // stops the spinner. Without an account change, it finishes with a synthetic success
            // so OnDone shows the success message.
            void ApplyPowerIfNeeded()
            {
                if (!ReferenceEquals(target, DeviceModel) ||
                    !ReferenceEquals(device, service.DeviceModel))
                {
                    IsAPBtnRotating = false;
                    RefreshApApplyState();
                    return;
                }

                if (!setAccount)
                {
                    OnDone(ResultData<object>.Success(null));
                    return;
                }

                service.SetWifiApAccount(account, result =>
                {
                    UpdateApUi(() =>
                    {
                        // The Back copies are updated only for a successful reply on the same
                        // device. The editable fields keep what was typed, so they then equal the
                        // new baseline.
                        if (ReferenceEquals(target, DeviceModel) &&
                            ReferenceEquals(device, service.DeviceModel) &&
                            result != null && result.IsSuccess)
                        {
                            NameBack = account.AliasName;
                            PassWordBack = account.Password;
                            ChannelBack = channel;
                        }

                        OnDone(result);
                    });
                });

            }

            // The spinner is set before anything is sent, so RefreshApApplyState disables Apply
            // and any re-entry returns at the IsAPBtnRotating check.
            IsAPBtnRotating = true;
            RefreshApApplyState();
            try
            {
                // power is null only if ApPowerMode was cleared after OnApply checked it; in that
                // case the account step runs directly.
                if (setPower && power != null)
                {
                    service.SetApPowerInfo(new ApPowerInfo(power.Mvalue), result =>
                    {
                        UpdateApUi(() =>
                        {
                            if (!ReferenceEquals(target, DeviceModel) ||
                                !ReferenceEquals(device, service.DeviceModel) ||
                                result == null ||
                                !result.IsSuccess)
                            {
                                // A failed or stale power step ends the whole apply, so the
                                // account update is not sent.
                                OnDone(result);
                                return;
                            }

                            // The power baseline is updated before the account step, so a later
                            // account failure still leaves the applied power recorded.
                            ApPowerModeBack = power;
                            try
                            {
                                ApplyPowerIfNeeded();
                            }
                            catch (Exception ex)
                            {
                                NLogHelper.LogError($"AP账号配置提交异常: {ex.GetType().Name}");
                                // -1002 is not one of the codes OnDone maps, so it shows the
                                // generic set-error text.
                                OnDone(ResultData<object>.Error(-1002));
                            }
                        });
                    });
                }
                else
                {
                    ApplyPowerIfNeeded();
                }
            }
            catch (Exception ex)
            {
                // This catch covers only exceptions thrown while issuing the first request;
                // exceptions inside callbacks are handled by the inner catch.
                NLogHelper.LogError($"AP配置提交异常: {ex.GetType().Name}");
                OnDone(ResultData<object>.Error(-1002));
            }
        }

        /// <summary>
        /// Backing field for WIFIFilter; UpdateWiFiList reads it to filter both lists.
        /// </summary>
        private string _wifiFilter;

        #endregion

        #region 功率模式
        /// <summary>
        /// 获取频道数据列表
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<MemberValue> GetChannelList()
        {
            // Fallback channel list: an auto entry carrying Mvalue 13, followed by channels 1 to
            // 11. Matching is by Mvalue, so a device reporting channel 13 in non-deferred mode
            // selects the auto entry.
            return new ObservableCollection<MemberValue>()
            {
                new MemberValue{
                    Member =  "ScreenCtl_APauto".GetResource(),
                    Svalue = "13",
                    Mvalue = 13},
                new MemberValue{
                    Member = "1",
                    Svalue = "1",
                    Mvalue = 1},
                new MemberValue{
                    Member = "2",
                    Svalue = "2",
                    Mvalue = 2},
                new MemberValue{
                    Member = "3",
                    Svalue = "3",
                    Mvalue = 3},
                new MemberValue{
                    Member = "4",
                    Svalue = "4",
                    Mvalue = 4},
                new MemberValue{
                    Member = "5",
                    Svalue = "5",
                    Mvalue = 5},
                new MemberValue{
                    Member = "6",
                    Svalue = "6",
                    Mvalue = 6},
                new MemberValue{
                    Member = "7",
                    Svalue = "7",
                    Mvalue = 7},
                new MemberValue{
                    Member = "8",
                    Svalue = "8",
                    Mvalue = 8},
                new MemberValue{
                    Member = "9",
                    Svalue = "9",
                    Mvalue = 9},
                new MemberValue{
                    Member = "10",
                    Svalue = "10",
                    Mvalue = 10},
                new MemberValue{
                    Member = "11",
                    Svalue = "11",
                    Mvalue = 11}
            };
        }

        /// <summary>
        /// 获取AP功率模式数据列表
        /// </summary>
        /// <returns></returns>
        public ObservableCollection<MemberValue> GetApPowerModeType()
        {
            // Mvalue 0 is the mode OnGetApPowerInfoResult assumes when the power read fails.
            return new ObservableCollection<MemberValue>() {
                new MemberValue{
                    Member =  "ScreenCtl_APgeneral".GetResource(),
                    Mvalue = 0},
                new MemberValue{
                    Member = "ScreenCtl_APJIS".GetResource(),
                    Mvalue = 1}
            };
        }

        #endregion

        #region 4G

        /// <summary>
        /// 获取4G状态信息
        /// </summary>
        private void OnLoadFourG()
        {
            // The 4G tab is shown when the device's config reports Mobile support, and the 4G view
            // model loads its data only in that case. Without a config the tab is hidden. If the
            // hidden tab (index 2) was selected, the selection moves to tab 0.
            if (DeviceModel is TreeDeviceItemModel configModel && configModel.DeviceModel.SFConfig != null)
            {
                IsShow4G = configModel.DeviceModel.SFConfig.ConfigInfo.Network.Mobile;
                if (IsShow4G)
                {
                    // 4G 页签的内容只在显示时读取
                    FourGVM.LoadedCommand.Execute(null);
                }
            }
            else
            {
                IsShow4G = false;
            }
            // 4G 页签隐藏时回到有线页签
            if (SelectTabIndex == 2 && !IsShow4G)
            {
                SelectTabIndex = 0;
            }
        }
        private bool _isShow4G = false;
        /// <summary>
        /// 是否显示4G
        /// </summary>
        public bool IsShow4G
        {
            get { return _isShow4G; }
            set { SetProperty(ref _isShow4G, value); }
        }

        /// <summary>
        /// 4G 页签：模块、SIM 与配置
        /// </summary>
        public FourGViewModel FourGVM { get; } = new FourGViewModel();

        /// <summary>
        /// 当前页签（0 有线，1 Wi-Fi，2 4G，3 AP）
        /// </summary>
        public int SelectTabIndex
        {
            get => _selectTabIndex;
            set => SetProperty(ref _selectTabIndex, value);
        }
        /// <summary>
        /// Backing field for SelectTabIndex; the numbering is listed in that property's summary.
        /// </summary>
        private int _selectTabIndex;

        private bool _isWireConnected;
        /// <summary>
        /// 有线已连接（device_net 推送）
        /// </summary>
        public bool IsWireConnected
        {
            get => _isWireConnected;
            set => SetProperty(ref _isWireConnected, value);
        }

        private bool _is4GConnected;
        /// <summary>
        /// 4G 已连接（device_net 推送）
        /// </summary>
        public bool Is4GConnected
        {
            get => _is4GConnected;
            set => SetProperty(ref _is4GConnected, value);
        }

        private bool _isWifiConnected;
        /// <summary>
        /// Wi-Fi 已连接：设备最近一次的 WiFi 列表中有已连接的网络
        /// </summary>
        public bool IsWifiConnected
        {
            get => _isWifiConnected;
            set => SetProperty(ref _isWifiConnected, value);
        }

        #endregion

        #region WAN

        private bool _isGPSExsit;
        /// <summary>是否显示 GPS。</summary>
        public bool IsGPSExsit
        {
            get => _isGPSExsit;
            set => SetProperty(ref _isGPSExsit, value);
        }

        private bool _isGPSReading;
        /// <summary>
        /// GPS是否正在读取数据
        /// </summary>
        public bool IsGPSReading
        {
            get { return _isGPSReading; }
            set { SetProperty(ref _isGPSReading, value); }
        }

        private WSGpsInfo _wsGpsModel;
        /// <summary>
        /// GPS数据
        /// </summary>
        public WSGpsInfo WSGpsModel
        {
            get { return _wsGpsModel; }
            set { SetProperty(ref _wsGpsModel, value); }
        }

        /// <summary>
        /// Returns true only when a device item with a function config is selected and that config
        /// reports GPS support; a group or a missing config gives false.
        /// </summary>
        private bool IsGPSSupport()
        {
            if (DeviceModel != null)
            {
                TreeDeviceItemModel configModel = DeviceModel as TreeDeviceItemModel;
                SupportedFunctionConfig SFConfig = (configModel == null ? null : configModel.DeviceModel.SFConfig);
                if (SFConfig != null)
                {
                    return SFConfig.ConfigInfo.TimeControl.GPS;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the reading indicator and starts the one-off read with a fresh, empty model. The
        /// returned task is not awaited, so LoadData continues at once.
        /// </summary>
        private void LoadGPSInfo()
        {
            IsGPSExsit = IsGPSSupport();
            if (!IsGPSExsit)
            {
                return;
            }

            IsGPSReading = true;
            WSGpsModel = new WSGpsInfo();
            GetGPSDataSync();
        }
        /// <summary>
        /// Waits for the one-off read. On failure it clears the indicator and does not subscribe;
        /// on success it subscribes for pushes. When GPS is unsupported the &amp;&amp;
        /// short-circuits, and SubscribeGPSData checks support again and returns.
        /// </summary>
        private async Task GetGPSDataSync()
        {
            if (IsGPSExsit && !await GetGPSInfo())
            {
                NLogHelper.LogError($"GetGPSInfo Failed！");
                IsGPSReading = false;
                return;
            }
            NLogHelper.LogDebug("GetGPSInfo Success");
            IsGPSReading = false;
            SubscribeGPSData();
        }
        /// <summary>
        /// 同步获取GPS数据
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetGPSInfo()
        {
            // Bridges the callback API to a task; without a device it completes with false at once.
            var tcs = new TaskCompletionSource<bool>();
            // Turns the callback read into a task. Without a service device it completes at once
            // with false; otherwise the callback stores the data and completes with true, or
            // completes with false on failure.
            if (NetWorkService.Instance.DeviceModel == null)
            {
                tcs.SetResult(false);
                return tcs.Task;
            }
            NetWorkService.Instance.GetGPSInfo(result =>
            {
                if (result != null && result.IsSuccess &&
                         result.Data != null)
                {
                    NLogHelper.LogDebug("回读GPS数据成功！");
                    WSGpsModel = result.Data;
                    tcs.SetResult(true);
                }
                else
                {
                    NLogHelper.LogError("回读GPS数据失败");
                    tcs.SetResult(false);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// 订阅 GPS WebSocket 推送。
        /// 使用 WebSocketManager.RegisterTopicHandler 注册，
        /// 消息通过已建立的 WebSocket 长连接到达消息路由器。
        /// </summary>
        private void SubscribeGPSData()
        {
            // Support is checked again because the selection may have changed while the one-off
            // read was pending.
            IsGPSExsit = IsGPSSupport();           // 再确认一次
            if (!IsGPSExsit) return;

            TreeDeviceItemModel configModel = (DeviceModel as TreeDeviceItemModel);
            if (configModel == null || string.IsNullOrEmpty(configModel.DeviceModel.Sn))
            {
                return;
            }

            var wsManager = WebSocketManager.Instance;

            // Registers for gps_message under the shared tag. The handler decodes the UTF-8 JSON
            // into WSMessage<WSGpsInfo> and replaces WSGpsModel with its data. A null message or
            // null data is only logged and leaves the model unchanged.
            wsManager.RegisterTopicHandler(
                configModel.DeviceModel?.Sn,
                MessageTopic.gps_message,
                true,
                (topic, sn, data) =>
                {
                    // Compares against the selection at the time the message arrives, so a late
                    // message for a previously selected device is ignored.
                    if (DeviceModel?.SN != sn)
                    {
                        NLogHelper.LogDebug($"收到消息:GPS message，TreeDeviceItemModel?.SN != sn");
                        return;
                    }

                    if (topic == MessageTopic.gps_message.ToString())
                    {
                        string Msg = Encoding.UTF8.GetString(data.ToArray());
                        NLogHelper.LogDebug($"收到消息:GPS message={Msg}");
                        var message = iJsonConvert.DeserializeObject<WSMessage<WSGpsInfo>>(Msg);
                        if (message != null)
                        {
                            WSGpsInfo wsGpsInfo = message.data;
                            if (wsGpsInfo != null)
                            {
                                WSGpsModel = wsGpsInfo;
                            }
                            else
                            {
                                NLogHelper.LogError($"GPS wsGpsInfo == null");
                            }
                        }
                        else
                        {
                            NLogHelper.LogError($"GPS message == null");
                        }
                    }
                },
                GpsWebSocketTag);
        }

        /// <summary>
        /// 设备当前的联网方式（device_net 推送），网络检测窗口打开时转给它
        /// </summary>
        private int _currentStatus = -1;
        /// <summary>
        /// Callback of the most recent check window opened by OnCheckUrl; each device_net push
        /// forwards the type to it. _currentStatus holds -1 until the first push arrives.
        /// </summary>
        private Action<int> _currentStatusAction;

        /// <summary>
        /// 订阅设备的联网方式推送：NetworkType 0 有线无外网，1 有线，3 移动数据
        /// </summary>
        private void SubscribeNetState(string sn)
        {
            // NetworkType 1 marks wired as connected and 3 marks 4G as connected; any other value
            // clears both. Example: type 0 clears both. Wi-Fi state is not set here; it comes from
            // the Wi-Fi list.
            WebSocketManager.Instance.RegisterTopicHandler(sn, MessageTopic.device_net, true, (_, _, data) =>
            {
                // The payload is decoded from UTF-8 JSON; a message that fails to yield data
                // leaves the flags and _currentStatus unchanged.
                WSNetworkState state = iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(Encoding.UTF8.GetString(data.Span))?.data;
                if (state != null)
                {
                    IsWireConnected = state.NetworkType == 1;
                    Is4GConnected = state.NetworkType == 3;
                    _currentStatus = state.NetworkType;
                    _currentStatusAction?.Invoke(_currentStatus);
                }
            }, GpsWebSocketTag);
        }
        #endregion

        #region WIFI

        private bool _isWifiModuleNotInstalled;

        /// <summary>
        /// 已确认子板模块未安装（灰显配置区并展示全局错误区默认文案）；true 时不进行常规模块标志检测。
        /// </summary>
        public bool IsWifiModuleNotInstalled
        {
            get => _isWifiModuleNotInstalled;
            set
            {
                // The computed IsWifiModuleContentEnabled has no backing field, so its change is
                // raised here alongside the flag.
                if (SetProperty(ref _isWifiModuleNotInstalled, value))
                {
                    RaisePropertyChanged(nameof(IsWifiModuleContentEnabled));
                }
            }
        }

        /// <summary>
        /// 非「子板模块未安装」时 Wi-Fi 配置区可编辑；为 true 时覆盖层隔离并展示全局错误区（复用有线加载失败样式）。
        /// </summary>
        public bool IsWifiModuleContentEnabled => !IsWifiModuleNotInstalled;

        private DeviceModel GetCurrentDeviceModel()
        {
            // Returns null for a group or when nothing is selected.
            return (DeviceModel as TreeDeviceItemModel)?.DeviceModel;
        }

        private void ResetWifiModuleInstallState()
        {
            IsWifiModuleNotInstalled = false;
        }

        /// <summary>
        /// 先回读 /wifimodule/existed 判定子板状态，再执行 AP/WIFI 业务读取（AP 与 WIFI 页共用，各读其默认开关）。
        /// </summary>
        private void BeginWifiModuleDetection(Action onModuleReady, bool isApFlow)
        {
            // Has three outcomes. A device without detection support goes straight to
            // onModuleReady. Otherwise the module query decides: "not installed" sets the flag,
            // ends both loading indicators and loads nothing; "present" runs onModuleReady; any
            // other result shows a load error for the calling flow only. WifiSubBoardSupport holds
            // the rules that classify the reply.
            if (!WifiSubBoardSupport.IsDetectionSupported(GetCurrentDeviceModel()))
            {
                ResetWifiModuleInstallState();
                onModuleReady();
                return;
            }

            NetWorkService.Instance.GetWifiModuleExisted(result =>
            {
                bool accessSuccess = result?.IsSuccess == true;
                int accessCode = result?.Code ?? 0;
                bool? isModuleExisted = result?.Data?.IsExisted;

                if (WifiSubBoardSupport.IsModuleNotInstalledDetectionResult(accessSuccess, accessCode, isModuleExisted))
                {
                    // Both the AP and Wi-Fi loads run this check against the same module, so a
                    // "not installed" result ends both loading indicators whichever flow asked.
                    IsWifiModuleNotInstalled = true;
                    IsAPLoading = false;
                    IsWIFILoading = false;
                    return;
                }

                if (WifiSubBoardSupport.IsModulePresentDetectionResult(accessSuccess, isModuleExisted))
                {
                    ResetWifiModuleInstallState();
                    onModuleReady();
                    return;
                }

                ResetWifiModuleInstallState();
                ApplyWifiModuleDetectionLoadFailure(isApFlow, accessCode);
            });
        }

        /// <summary>
        /// Code -1004 selects the no-response text and any other code the response-error text. The
        /// Wi-Fi flow also shows the switch as off.
        /// </summary>
        private void ApplyWifiModuleDetectionLoadFailure(bool isApFlow, int code)
        {
            if (isApFlow)
            {
                IsAPLoading = false;
                IsAPError = true;
                APErrorMsg = code == -1004 ? "ScreenCtl_GetNoResponse".GetResource() : "ScreenCtl_GetResponseError".GetResource();
            }
            else
            {
                IsWIFILoading = false;
                IsWIFIError = true;
                IsWifiOpen = false;
                WIFIErrorMsg = code == -1004 ? "ScreenCtl_GetNoResponse".GetResource() : "ScreenCtl_GetResponseError".GetResource();
            }
        }

        /// <summary>
        /// Used by the AP and Wi-Fi set-result handlers. A module-not-existed code shows the
        /// sub-board message and returns true, so the caller skips its own message. Callers pass 0
        /// when the result is null.
        /// </summary>
        private bool TryShowWifiSubBoardApplyFailed(int code)
        {
            if (!WifiSubBoardSupport.IsModuleNotExistedError(code))
            {
                return false;
            }

            ResultBox.Instance.ShowResult("Network_WifiSubBoardApplyFailed".GetResource(), Enum.ResultType.Error);
            return true;
        }

        private bool _isWifiOpen;
        /// <summary>
        /// Wifi开关
        /// </summary>
        public bool IsWifiOpen
        {
            get { return _isWifiOpen; }
            set { SetProperty(ref _isWifiOpen, value); }
        }
        bool _iswifilistConnectempty = true;
        /// <summary>
        /// 是否展示已连接的WIFI无内容提示
        /// </summary>
        public bool IsWifiListConnectEmpty
        {
            get { return _iswifilistConnectempty; }
            set { SetProperty(ref _iswifilistConnectempty, value); }
        }

        private ObservableCollection<WifiConfigInfo> _wifiListConnect;
        /// <summary>
        /// 已连接wifi列表数据
        /// </summary>
        public ObservableCollection<WifiConfigInfo> WifiListConnect
        {
            get { return _wifiListConnect; }
            set { SetProperty(ref _wifiListConnect, value); }
        }

        private ObservableCollection<WifiConfigInfo> _wifiList;
        /// <summary>
        /// 不带已连接信息的wifi列表数据
        /// </summary>
        public ObservableCollection<WifiConfigInfo> WifiList
        {
            get { return _wifiList; }
            set { SetProperty(ref _wifiList, value); }
        }

        /// <summary>
        /// Raised with a null sender and the full sorted, unfiltered list on every update. The
        /// event is static, so subscribers receive lists from every instance of this view model.
        /// </summary>
        public static event EventHandler<List<WifiConfigInfo>> WifiListChanged;
        //WiFi密码登录气泡Tips Start
        /// <summary>
        /// 保存当前密码输入框信息
        /// </summary>
        private WifiConfigInfo _wifiConfigInfo = new WifiConfigInfo();
        /// <summary>
        /// 密码输入框信息
        /// </summary>
        public WifiConfigInfo WifiConfigInfo
        {
            get { return _wifiConfigInfo; }
            set
            {
                if (SetProperty(ref _wifiConfigInfo, value))
                {
                    NLogHelper.LogDebug("当前选中wifi信息通知" + _wifiConfigInfo?.ToString());
                }
            }
        }
        private Visibility _isVisible;
        /// <summary>
        /// 气泡Tips显示隐藏
        /// </summary>
        public Visibility IsVisible
        {
            get { return _isVisible; }
            set { SetProperty(ref _isVisible, value); }
        }
        private PostChannel _terminalPostChannel;
        //WiFi密码登录气泡tips
        //DataGrid右键列表选项显示 Start
        /// <summary>
        /// popup控件small实例
        /// </summary>
        public PostChannel TerminalPostChannel
        {
            get { return _terminalPostChannel; }
            set { SetProperty(ref _terminalPostChannel, value); }
        }

        /// <summary>
        /// 连接控制按钮显示隐藏
        /// </summary>
        private Visibility _connectVisibleValue;
        /// <summary>
        /// 连接控制按钮显示隐藏
        /// </summary>
        public Visibility ConnectVisibleValue
        {
            get { return _connectVisibleValue; }
            set
            {
                SetProperty(ref _connectVisibleValue, value);
            }
        }
        /// <summary>
        /// 断开控制按钮显示隐藏
        /// </summary>
        private Visibility _disConnectVisibleValue;
        /// <summary>
        /// 断开控制按钮显示隐藏
        /// </summary>
        public Visibility DisConnectVisibleValue
        {
            get { return _disConnectVisibleValue; }
            set { SetProperty(ref _disConnectVisibleValue, value); }
        }

        /// <summary>
        /// 忘记密码控制按钮显示隐藏
        /// </summary>
        private Visibility _forgetPWVisibleValue;
        /// <summary>
        /// 忘记密码控制按钮显示隐藏
        /// </summary>
        public Visibility ForgetPWVisibleValue
        {
            get { return _forgetPWVisibleValue; }
            set { SetProperty(ref _forgetPWVisibleValue, value); }
        }

        /// <summary>
        /// 设置过滤条件
        /// </summary>
        public string WIFIFilter
        {
            get { return _wifiFilter; }
            set
            {
                // A new filter requests a fresh list from the device instead of filtering the
                // current one; the filter is applied in UpdateWiFiList when the reply arrives.
                if (SetProperty(ref _wifiFilter, value))
                {
                    NetWorkService.Instance.GetWifiList((result) =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            UpdateWiFiList(result.Data.WifiList);
                            NLogHelper.LogDebug("获取WIFI列表成功:" + result.Data.WifiList.Count);
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取WIFI列表失败");
                        }
                    });
                }
            }
        }

        bool _iswifilistempty = true;
        /// <summary>
        /// 是否展示wifi无内容提示
        /// </summary>
        public bool IsWifiListEmpty
        {
            get { return _iswifilistempty; }
            set { SetProperty(ref _iswifilistempty, value); }
        }

        public void SetWIFIFilter(string filter)
        {
            WIFIFilter = filter;
        }
        #endregion

        #region 功能实现

        private bool _isWIFIBtnEnabled;
        /// <summary>
        /// 应用按钮禁用
        /// </summary>
        public bool IsWIFIBtnEnabled
        {
            get { return _isWIFIBtnEnabled; }
            set { SetProperty(ref _isWIFIBtnEnabled, value); }
        }

        private bool _isWIFIBtnRotating = false;
        /// <summary>
        /// 应用按钮旋转
        /// </summary>
        public bool IsWIFIBtnRotating
        {
            get { return _isWIFIBtnRotating; }
            set { SetProperty(ref _isWIFIBtnRotating, value); }
        }

        private bool _isWIFILoading = false;
        /// <summary>
        /// WIFI加载提示
        /// </summary>
        public bool IsWIFILoading
        {
            get { return _isWIFILoading; }
            set { SetProperty(ref _isWIFILoading, value); }
        }
        private bool _isWIFIError = false;
        /// <summary>
        /// 是否显示无内容提示
        /// </summary>
        public bool IsWIFIError
        {
            get { return _isWIFIError; }
            set { SetProperty(ref _isWIFIError, value); }
        }

        private string _WIFIErrorMsg;
        /// <summary>
        /// 加载无内容提示
        /// </summary>
        public string WIFIErrorMsg
        {
            get { return _WIFIErrorMsg; }
            set { SetProperty(ref _WIFIErrorMsg, value); }
        }

        public void OnLoadWIFI()
        {
            if (DeviceModel == null)
            {
                return;
            }

            IsWIFIError = false;
            IsWIFILoading = true;

            BeginWifiModuleDetection(() => LoadWifiCore(), false);
        }

        /// <summary>
        /// The switch shows on only when OpenState is 1; any other value, or a failed read, shows
        /// it off.
        /// </summary>
        private void LoadWifiCore()
        {
            NetWorkService.Instance.GetWifiEnabled((result) =>
            {
                IsWIFILoading = false;
                if (result != null && result.IsSuccess)
                {
                    IsWIFIError = false;
                    NLogHelper.LogDebug("获取WIFI状态成功");
                    IsWifiOpen = result.Data.OpenState == 1;
                }
                else
                {
                    IsWIFIError = true;
                    NLogHelper.LogDebug("获取WIFI状态失败");
                    IsWifiOpen = false;
                    if (result?.Code == -1004)
                    {
                        WIFIErrorMsg = "ScreenCtl_GetNoResponse".GetResource();
                    }
                    else
                    {
                        WIFIErrorMsg = "ScreenCtl_GetResponseError".GetResource();
                    }
                }
            });
        }

        private void UpdateWiFiList(List<WifiDescription> wifiListInfo)
        {
            // Builds both lists on the dispatcher asynchronously. Sorting puts connected networks
            // first, then higher Level, then SSID ignoring case. Example: connected "B" at level
            // 2, "a" at level 4 and "C" at level 4 give B, a, C. Connected networks feed
            // WifiListConnect, and all networks, connected ones included, feed WifiList.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ObservableCollection<WifiConfigInfo> wifiList = new ObservableCollection<WifiConfigInfo>();
                ObservableCollection<WifiConfigInfo> wifiList2 = new ObservableCollection<WifiConfigInfo>();
                List<WifiConfigInfo> dataOuter = new List<WifiConfigInfo>();
                var wifiListTemp = wifiListInfo.OrderByDescending(x => x.State == AccessPointState.Connected).ThenByDescending(x => x.Level).ThenBy(x => x.SSID, StringComparer.OrdinalIgnoreCase);
                foreach (WifiDescription wifi in wifiListTemp)
                {
                    WifiConfigInfo conInfo = new WifiConfigInfo(wifi.SSID, wifi.Mac, wifi.Level, wifi.Security, wifi.State);
                    dataOuter.Add(conInfo);
                    if (conInfo.State == AccessPointState.Connected)
                    {
                        NLogHelper.LogDebug("WIFI:" + wifi.SSID + ";WIFI状态:" + wifi.State);
                        wifiList2.Add(conInfo);
                    }
                    else if (conInfo.State == AccessPointState.Saved)
                    {
                        //已添加未连接的wifi信息
                        NLogHelper.LogDebug("WIFI:" + wifi.SSID + ";WIFI状态:" + wifi.State);
                    }

                    wifiList.Add(conInfo);
                }

                // Subscribers get the full sorted list before any filter is applied.
                WifiListChanged?.Invoke(null, dataOuter);
                // Uses the unfiltered connected set, so a filter that hides the connected network
                // does not clear the indicator.
                IsWifiConnected = wifiList2.Count > 0;
                if (wifiList2.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiListConnect = wifiList2;
                    }
                    else
                    {
                        // The filter is a case-insensitive substring match on Name, applied the
                        // same way to both lists.
                        WifiListConnect = new ObservableCollection<WifiConfigInfo>(wifiList2.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiListConnect = wifiList2;
                }

                // The empty-state flags follow the filtered lists, so a filter with no matches
                // shows the empty hint.
                IsWifiListConnectEmpty = (WifiListConnect == null || WifiListConnect.Count <= 0);
                NLogHelper.LogDebug("WIFI已连接是否为空>>>:" + IsWifiListConnectEmpty);
                if (wifiList.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiList = wifiList;
                    }
                    else
                    {
                        WifiList = new ObservableCollection<WifiConfigInfo>(wifiList.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiList = wifiList;
                }

                IsWifiListEmpty = (WifiList == null || WifiList.Count <= 0);
            });
        }

        /// <summary>
        /// 加载按钮
        /// </summary>
        public ICommand LoadWIFI
        {
            get
            {
                return new DelegateCommand<object>(OnLoadWIFI, arg => true);
            }
        }

        public void OnLoadWIFI(object obj)
        {
            OnLoadWIFI();
        }

        /// <summary>
        /// 应用按钮
        /// </summary>
        public ICommand ApplyWIFI
        {
            get
            {
                return new DelegateCommand<object>(OnApplyWIFI, arg => true);
            }
        }


        /// <summary>
        /// The switch has already been toggled through binding. When IsSpecificConnection(2) asks
        /// for confirmation, cancelling flips IsWifiOpen back.
        /// </summary>
        public void OnApplyWIFI(object obj)
        {
            if (DeviceModel != null)
            {
                if(IsSpecificConnection(2))
                {
                    ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                    {
                        SetWifiEnabled();
                    },
                    () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi开关");
                        IsWifiOpen = !IsWifiOpen;
                    });
                }else{
                    SetWifiEnabled();
                }

            }
        }

        private void SetWifiEnabled()
        {
            NLogHelper.LogDebug("用户确认更改Wi-Fi开关");
            // Loading and spinner flags cover the request; on failure the callback flips
            // IsWifiOpen back to undo the toggle.
            IsWIFILoading = true;
            IsWIFIBtnRotating = true;
            NetWorkService.Instance.SetWifiEnabled(IsWifiOpen, (result) =>
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置WIFI开关成功");
                }
                else
                {
                    NLogHelper.LogDebug("设置WIFI开关失败");
                    IsWifiOpen = !IsWifiOpen;
                    if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                    {
                        return;
                    }

                    if (result?.Code == -1004)
                    {
                        ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
                    }
                }
            });
        }

        /// <summary>
        /// 是否显示WIFI网络
        /// </summary>
        public ICommand IsCheckedClick
        {
            get
            {
                return new DelegateCommand<object>(OnDisplayWifiNetwork, arg => true);
            }
        }


        public void OnDisplayWifiNetwork(object arg)
        {
            if (DeviceModel != null)
            {
                // Sends a disable request whatever the argument, and shows the switch off only
                // after the device accepts it.
                NetWorkService.Instance.SetWifiEnabled(false, (result) =>
                {
                    if (result != null && result.IsSuccess)
                    {
                        NLogHelper.LogDebug("关闭WIFI成功");
                        IsWifiOpen = false;
                    }
                    else
                    {
                        NLogHelper.LogDebug("关闭WIFI失败");
                        if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                        {
                            return;
                        }

                        if (result?.Code == -1004)
                        {
                            ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
                        }
                        else
                        {
                            ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
                        }
                    }
                });
            }
        }

        /// <summary>
        /// 网络可用列表datagrid内容绑定选中事件
        /// </summary>
        public ICommand DataGridSelectionChanged
        {
            get
            {
                return new DelegateCommand<object>(OnDataGridSelectionChanged, arg => true);
            }
        }
        /// <summary>
        /// 当前选中WIFI数据
        /// </summary>
        /// <param name="obj"></param>
        private void OnDataGridSelectionChanged(object obj)
        {
            // Selecting a row acts at once. A connected row only shows Disconnect. A saved row
            // connects immediately with an empty password and no confirmation. Any other row
            // connects directly when Security contains "NONE", otherwise opens the login dialog,
            // with confirmation first when IsSpecificConnection(2) says so. The security text
            // passed to TryConnect differs between these branches and the context-menu ones, so
            // compare both before changing either.
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
            }
            else if (WifiConfigInfo.State == AccessPointState.Saved)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo.Name));
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, "", (result) =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo.Name));
                        }
                        else
                        {
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo.Name));
                        }
                    });
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    // The "NONE" test is a case-sensitive substring match on the security text.
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                            {
                                NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo.Name));
                                NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, (result) =>
                                {
                                    if (result != null && result.IsSuccess)
                                    {
                                        NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo.Name));
                                    }
                                    else
                                    {
                                        NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo.Name));
                                    }
                                });
                            }, () =>
                            {
                                NLogHelper.LogDebug("用户取消登录");
                            });
                        }else{
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo.Name));
                            NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, (result) =>
                            {
                                if (result != null && result.IsSuccess)
                                {
                                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo.Name));
                                }
                                else
                                {
                                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo.Name));
                                }
                            });
                        }
                    }
                    else
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                            {
                                WIFILogin();
                            }, () =>
                            {
                                NLogHelper.LogDebug("用户取消登录");
                            });
                        }else{
                            WIFILogin();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 网络datagrid右键菜单绑定事件
        /// </summary>
        public ICommand DataGridContextMenuCommand
        {
            get
            {
                return new DelegateCommand<object>(OnDataGridContextMenuCommand, arg => true);
            }
        }
        /// <summary>
        /// DataGrid右键菜单事件处理
        /// </summary>
        /// <param name="obj"></param>
        private void OnDataGridContextMenuCommand(object obj)
        {
            // Same branching as row selection, but the saved branch passes the network's security
            // text and the open-network branch passes an empty one.
            if (WifiConfigInfo == null || WifiList.Count <= 0)
            {
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Connected)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
            }
            else if (WifiConfigInfo.State == AccessPointState.Saved)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo.Name));
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, WifiConfigInfo.Security, (result) =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo?.Name));
                        }
                        else
                        {
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo?.Name));
                        }
                    });
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                            {
                                NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo?.Name));
                                NetWorkService.Instance.TryConnect(WifiConfigInfo?.Name, "", false, "", (result) =>
                                {
                                    if (result != null && result.IsSuccess)
                                    {
                                        NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo?.Name));
                                    }
                                    else
                                    {
                                        NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo.Name));
                                    }
                                });
                            }, () =>
                            {
                                NLogHelper.LogDebug("用户取消登录");
                            });
                        }else{
                            NLogHelper.LogDebug(string.Format("连接WIFI【{0}】开始", WifiConfigInfo.Name));
                            NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, "", (result) =>
                            {
                                if (result != null && result.IsSuccess)
                                {
                                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】成功", WifiConfigInfo?.Name));
                                }
                                else
                                {
                                    NLogHelper.LogDebug(string.Format("连接WIFI【{0}】失败", WifiConfigInfo.Name));
                                }
                            });
                        }
                    }
                    else
                    {
                        if (IsSpecificConnection(2))
                        {
                            ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                            {
                                WIFILogin();
                            }, () =>
                            {
                                NLogHelper.LogDebug("用户取消登录");
                            });
                        }else{
                            WIFILogin();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// WIFI登录
        /// </summary>
        private void WIFILogin()
        {
            // Opens the login dialog modally, sized to the main window, and subscribes its view
            // model to this device's connection-state pushes. An already connected network is only
            // logged.
            if (WifiConfigInfo != null && WifiConfigInfo.State != AccessPointState.Connected)
            {
                NLogHelper.LogDebug("用户确认登录");
                WifiLogin dialog = new WifiLogin() { Owner = Application.Current.MainWindow, ResizeMode = ResizeMode.CanResize, Width = Application.Current.MainWindow.ActualWidth, Height = Application.Current.MainWindow.ActualHeight };
                WifiLoginViewModel vm = (WifiLoginViewModel)(dialog.DataContext);
                vm.UpdateScreenInfo(WifiConfigInfo);
                if (DeviceModel is TreeDeviceItemModel treeDeviceItemModel)
                {
                    vm.RegisterWifiConnectStateSubscription(treeDeviceItemModel.DeviceModel.Sn);
                }
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.ShowDialog();
            }
            else
            {
                NLogHelper.LogDebug("WIFI未选中或已连接");
            }
        }
        /// <summary>
        /// 已加入DataGrid右键菜单选项响应：已连接网络（忘记(断开)，取消）、
        /// 未连接网络（连接、添加设置、详情、取消）
        /// </summary>
        public ICommand MenuItemSelectedCommand
        {
            get
            {
                return new DelegateCommand<object>(OnMenuItemSelectedCommand, arg => true);
            }
        }

        /// <summary>
        /// Name of the last network a menu action ran on; used to restore WifiConfigInfo by name
        /// when no row is selected.
        /// </summary>
        private string selectedWifi;

        /// <summary>
        /// 选中右键菜单的选项(已加入)
        /// </summary>
        /// <param name="arg"></param>
        public void OnMenuItemSelectedCommand(object arg)
        {
            // With no selected row, the remembered name is looked up in WifiList; when several
            // rows share the name, the last match wins, and with no match the method returns
            // below.
            if (WifiConfigInfo == null)
            {
                if (WifiList.Count > 0)
                {
                    if (selectedWifi != null)
                    {
                        foreach (var info in WifiList)
                        {
                            if (info.Name == selectedWifi)
                            {
                                WifiConfigInfo = info;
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
                selectedWifi = WifiConfigInfo.Name;
            }
            else
            {
                return;
            }
            // The argument is cast to string and parsed: 0 connects, 1 disconnects, 2 forgets. A
            // non-string or non-numeric argument throws here, and any other number only logs.
            switch (int.Parse((string)arg))
            {
                case 0://连接
                    // Connect is skipped for Connected and Saving rows. This path always asks for
                    // confirmation, unlike row selection, which asks only when
                    // IsSpecificConnection(2) says so.
                    if (WifiConfigInfo.State == AccessPointState.Connected || WifiConfigInfo.State == AccessPointState.Saving)
                    {
                        return;
                    }
                    ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                    {
                        NLogHelper.LogDebug("用户确认登录");
                        WifiLogin dialog = new WifiLogin() { Owner = Application.Current.MainWindow, ResizeMode = ResizeMode.CanResize, Width = Application.Current.MainWindow.ActualWidth, Height = Application.Current.MainWindow.ActualHeight };
                        WifiLoginViewModel vm = (WifiLoginViewModel)(dialog.DataContext);
                        vm.UpdateScreenInfo(WifiConfigInfo);
                        if (DeviceModel is TreeDeviceItemModel treeDeviceItemModel)
                        {
                            vm.RegisterWifiConnectStateSubscription(treeDeviceItemModel.DeviceModel.Sn);
                        }
                        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        dialog.ShowDialog();
                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消登录");
                    });
                    return;
                case 1://断开
                    NLogHelper.LogDebug(string.Format("断开WIFI【{0}】开始", WifiConfigInfo.Name));
                    NetWorkService.Instance.Disconnect(WifiConfigInfo.Name, (result) =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            NLogHelper.LogDebug(string.Format("断开WIFI【{0}】成功", WifiConfigInfo.Name));
                        }
                        else
                        {
                            NLogHelper.LogDebug(string.Format("断开WIFI【{0}】失败【{1}】", WifiConfigInfo.Name, result?.Code));
                        }
                    });
                    return;
                case 2://忘记
                    NetWorkService.Instance.Forget(WifiConfigInfo.Name, (result) =>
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
                    return;
                default:
                    NLogHelper.LogDebug("未知命令");
                    return;
            }
        }
        /// <summary>
        /// 已加入DataGrid左边列表右键菜单选项响应：已连接网络（忘记(断开)，取消）、
        /// 未连接网络（连接、添加设置、详情、取消）
        /// </summary>
        public ICommand MenuItemConnectedCommand
        {
            get
            {
                return new DelegateCommand<object>(OnMenuItemConnectedCommand, arg => true);
            }
        }
        /// <summary>
        /// 断开连接
        /// </summary>
        /// <param name="arg"></param>
        public void OnMenuItemConnectedCommand(object arg)
        {
            // Disconnects every network in WifiListConnect, which is the filtered connected list.
            // When IsSpecificConnection(2) asks for confirmation, cancelling flips IsWifiOpen.
            if (WifiListConnect != null && WifiListConnect.Count > 0)
            {
                if(IsSpecificConnection(2))
                {
                    ShowDialogWindow(DialogType.WithImageCancel, "ScreenCtl_WIFIChangeWarning".GetResource(), "ScreenCtl_WIFIChangeWarningmsg".GetResource(), () =>
                    {
                    // Sends one disconnect per connected network without waiting for the previous
                    // one. Each successful reply shows the disconnect message.
                    for (int i = 0; i < WifiListConnect.Count; i++)
                    {
                        // The name is copied on each pass so each callback logs its own network
                        // rather than reading the list again later.
                        var wifiName = WifiListConnect[i].Name;
                        NLogHelper.LogDebug(string.Format("断开WIFI【{0}】开始", wifiName));
                        NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, (result) =>
                        {
                            if (result != null && result.IsSuccess)
                            {
                                ResultBox.Instance.ShowResult("ScreenCtl_DisconnectWIFI".GetResource());
                                NLogHelper.LogDebug(string.Format("断开WIFI【{0}】成功", wifiName));
                            }
                            else
                            {
                                NLogHelper.LogDebug(string.Format("断开WIFI【{0}】失败", wifiName));
                            }
                        });
                    }
                                }, () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi开关");
                        IsWifiOpen = !IsWifiOpen;
                    });
                }else{
                        for (int i = 0; i < WifiListConnect.Count; i++)
                        {
                            var wifiName = WifiListConnect[i].Name;
                            NLogHelper.LogDebug(string.Format("断开WIFI【{0}】开始", wifiName));
                            NetWorkService.Instance.Disconnect(WifiListConnect[i].Name, (result) =>
                            {
                                if (result != null && result.IsSuccess)
                                {
                                    ResultBox.Instance.ShowResult("ScreenCtl_DisconnectWIFI".GetResource());
                                    NLogHelper.LogDebug(string.Format("断开WIFI【{0}】成功", wifiName));
                                }
                                else
                                {
                                    NLogHelper.LogDebug(string.Format("断开WIFI【{0}】失败", wifiName));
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
        /// <summary>
        /// 添加其他WIFI命令
        /// </summary>
        public ICommand AddOtherWifi
        {
            get
            {
                return new DelegateCommand<object>(OnAddOtherWifi, arg => true);
            }
        }
        public void OnAddOtherWifi(object arg)
        {
            if (DeviceModel != null)
            {
                // Opens the add-network dialog modally with the selected device item and
                // subscribes its view model to connection-state pushes before showing it.
                WiFiConnect dialog = new WiFiConnect() { Owner = Application.Current.MainWindow, ResizeMode = ResizeMode.CanResize, Width = Application.Current.MainWindow.ActualWidth, Height = Application.Current.MainWindow.ActualHeight };
                WiFiConnectVM vm = (WiFiConnectVM)(dialog.DataContext);
                vm.deviceMpdel = DeviceModel;
                vm.RegisterWifiConnectStateSubscription();
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.ShowDialog();
            }
        }

        #endregion
        #endregion

        #region ND网络检测

        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoList
        {
            get { return _networkDetectInfoList; }
            set
            {
                // Moves the handlers from the old collection to the new one, hooks PropertyChanged
                // on every existing item, and recomputes the buttons. Assigning null leaves no
                // handlers attached and skips the recomputation.
                var oldList = _networkDetectInfoList;
                if (SetProperty(ref _networkDetectInfoList, value))
                {
                    ClearNetworkDetectInfoListHandlers(oldList); // 先清理旧的事件
                    if (value == null)
                    {
                        return;
                    }
                    value.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
                    foreach (var item in value)
                    {
                        item.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                    }
                    CheckBtnEnable();
                }
            }
        }

        private void ClearNetworkDetectInfoListHandlers(ObservableCollection<NetworkDetectInfo> list)
        {
            if (list == null)
            {
                return;
            }
            list.CollectionChanged -= NetworkDetectInfoList_CollectionChanged;
            foreach (var item in list)
            {
                item.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
            }
        }

        private void NetworkDetectInfoList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {       
            // Rows leaving the collection lose their PropertyChanged handler and new rows gain
            // one, so edits in any current row refresh the buttons.
            if (e.OldItems != null)
            {
                foreach (NetworkDetectInfo item in e.OldItems)
                {
                    item.PropertyChanged -= NetworkDetectInfo_PropertyChanged;
                }
            }
            if (e.NewItems != null)
            {
                foreach (NetworkDetectInfo item in e.NewItems)
                {
                    item.PropertyChanged += NetworkDetectInfo_PropertyChanged;
                }
            }
            CheckBtnEnable();
        }

        private void NetworkDetectInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Enable, Address and IsURLEdit feed the button rules; other row properties are
            // ignored.
            if (e.PropertyName == "Enable" || e.PropertyName == "Address" || e.PropertyName == "IsURLEdit")
            {
                CheckBtnEnable();
            }
        }

        /// <summary>
        /// Deep-cloned snapshot of the rows as last loaded or applied. CheckUsingBtnEnable compares
        /// the live rows against it.
        /// </summary>
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>();
        /// <summary>
        /// 网络监控参数
        /// </summary>
        public ObservableCollection<NetworkDetectInfo> NetworkDetectInfoListBack
        {
            get { return _networkDetectInfoListBack; }
            set { SetProperty(ref _networkDetectInfoListBack, value); }
        }
        /// <summary>
        /// datagrid控件当前选中的行
        /// </summary>

        private NetworkDetectInfo _selectedNDInfo;
        public NetworkDetectInfo SelectedNDInfo
        {
            get { return _selectedNDInfo; }
            set { SetProperty(ref _selectedNDInfo, value); }
        }

        private int _newRowIndex;
        /// <summary>
        /// 增加新行索引
        /// </summary>
        public int NewRowIndex
        {
            get { return _newRowIndex; }
            // Set after add, delete and edit to the index of the last or edited row.
            set { SetProperty(ref _newRowIndex, value); }
        }

        private bool _isNDAddEnable = true;
        /// <summary>
        /// 是否可以增加网络检测
        /// </summary>
        public bool IsNDAddEnable
        {
            get { return _isNDAddEnable; }
            set { SetProperty(ref _isNDAddEnable, value); }
        }

        private bool _isDetectionBtnEnabled;
        /// <summary>
        /// 应用按钮禁用
        /// </summary>
        public bool IsDetectionBtnEnabled
        {
            get { return _isDetectionBtnEnabled; }
            set { SetProperty(ref _isDetectionBtnEnabled, value); }
        }

        private bool _isDetectionBtnRotating = false;
        /// <summary>
        /// 应用按钮旋转
        /// </summary>
        public bool IsDetectionBtnRotating
        {
            get { return _isDetectionBtnRotating; }
            set { SetProperty(ref _isDetectionBtnRotating, value); }
        }

        private bool _isDetectionLoading = false;
        /// <summary>
        /// 网络检测加载提示
        /// </summary>
        public bool IsDetectionLoading
        {
            get { return _isDetectionLoading; }
            set { SetProperty(ref _isDetectionLoading, value); }
        }
        private bool _isDetectionError = false;
        /// <summary>
        /// 是否显示无内容提示
        /// </summary>
        public bool IsDetectionError
        {
            get { return _isDetectionError; }
            set { SetProperty(ref _isDetectionError, value); }
        }

        private string _DetectionErrorMsg;
        /// <summary>
        /// 加载无内容提示
        /// </summary>
        public string DetectionErrorMsg
        {
            get { return _DetectionErrorMsg; }
            set { SetProperty(ref _DetectionErrorMsg, value); }
        }
        /// <summary>
        /// 当前选中行变化命令
        /// </summary>
        public ICommand SelectChanged
        {
            get
            {
                return new DelegateCommand<Object>(OnSelectChanged);
            }
        }

        private void OnSelectChanged(Object obj)
        {
            // Takes every row except the selected one out of URL edit mode; the selected row's
            // edit state is left as it is.
            if (SelectedNDInfo != null)
            {
                foreach (NetworkDetectInfo info in NetworkDetectInfoList)
                {
                    if (info.UUID != SelectedNDInfo.UUID)
                    {
                        info.IsURLEdit = false;
                        NLogHelper.LogDebug("非选中行置为非编辑状态");
                    }
                    else
                    {
                        NLogHelper.LogDebug("选中行置为编辑状态???");
                    }
                }
            }
        }

        /// <summary>
        /// 获取网络检测信息
        /// </summary>
        public ICommand GetInfo
        {
            get
            {
                return new DelegateCommand<Object>(OnGetInfo, arg => true);
            }
        }

        public void OnGetInfo(Object obj)
        {
            LoadNetworkDetectInfo();
        }
        /// <summary>
        /// 网络检测应用设置
        /// </summary>
        public ICommand ApplyND
        {
            get
            {
                return new DelegateCommand<Object>(OnApplyND);
            }
        }
        private void OnApplyND(Object obj)
        {
            SetNetDetectionInfo();
        }
        /// <summary>
        /// 检测一个地址：检测窗口显示设备当前的联网方式，并检测设备能否连通该地址
        /// </summary>
        public ICommand CheckUrl
        {
            get
            {
                return new DelegateCommand<Object>(OnCheckUrl);
            }
        }
        private void OnCheckUrl(Object obj)
        {
            // Hands the check window the latest device_net type (-1 before any push) and the row's
            // type and address, and stores its CurrentStatusAction so later pushes update the open
            // window.
            if (obj is NetworkDetectInfo info)
            {
                var networkCheckView = new NetworkCheckView();
                if (networkCheckView.DataContext is NetworkCheckViewModel check)
                {
                    _currentStatusAction = check.CurrentStatusAction;
                    check.SetStatus(_currentStatus);
                    check.SetNetworkCheckInfo((int)info.Type, info.Address);
                }
                networkCheckView.ShowDialog();
            }
        }
        /// <summary>
        /// 删除网络检测信息 
        /// </summary>
        public ICommand OperateDelete
        {
            get
            {
                return new DelegateCommand<Object>(OnOperateDelete, arg => true);
            }
        }

        private void OnOperateDelete(Object obj)
        {
            NLogHelper.LogDebug("网络检测参数操作；参数：" + obj.ToString());
            if (obj != null)
            {
                NetworkDetectInfo info = obj as NetworkDetectInfo;
                if (info != null)
                {
                    // After removing the row, if no remaining row is enabled, the first row is
                    // enabled so at least one stays active; an empty list is left empty.
                    NetworkDetectInfoList.Remove(info);
                    bool found = false;
                    foreach(var item in NetworkDetectInfoList)
                    {
                        if(item.Enable)
                        {
                            found = true;
                            break;
                        }
                    }
                    if(!found && NetworkDetectInfoList.Count >0)
                    {
                        NetworkDetectInfoList[0].Enable = true;
                    }
                    CheckBtnEnable();
                    NewRowIndex = NetworkDetectInfoList.Count - 1;
                }
            }
        }
        /// <summary>
        /// url编辑命令(编辑和应用)
        /// </summary>
        public ICommand OperateEdit
        {
            get
            {
                return new DelegateCommand<Object>(OnOperateEdit, arg => true);
            }
        }
        private void OnOperateEdit(Object obj)
        {
            if (obj != null)
            {
                NetworkDetectInfo info = obj as NetworkDetectInfo;
                if (info != null)
                {
                    // Only type 0 rows can be edited; other types are only logged.
                    foreach (NetworkDetectInfo item in NetworkDetectInfoList)
                    {
                        if (item.Type == 0)
                        {
                            if (item.UUID == info.UUID)
                            {
                                // Edit mode toggles only for a non-empty address without a
                                // validation error; otherwise the address is checked again.
                                // Example: an empty address sets ValidError to !IsValidURL("").
                                // IsURLEdit is a watched property, so the toggle also recomputes
                                // the buttons.
                                if (!item.ValidError && !string.IsNullOrEmpty(item.Address))
                                {
                                    item.IsURLEdit = !item.IsURLEdit;
                                    NewRowIndex = NetworkDetectInfoList.IndexOf(item);
                                }
                                else
                                {
                                    item.ValidError = !item.IsValidURL(item.Address);
                                }
                            }
                        }
                        else
                        {
                            NLogHelper.LogDebug(string.Format("不可编辑:{0}-{1}", item.UUID, item.Address));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 启用网络检测
        /// </summary>
        public ICommand EnableND
        {
            get
            {
                return new DelegateCommand<Object>(OnEnableND);
            }
        }
        private void OnEnableND(Object obj)
        {
            // Runs after the binding has already changed the row's Enable. If that left no row
            // enabled, the clicked row is turned back on and a notice is shown, so at least one
            // row stays active.
            if (obj != null)
            {
                NetworkDetectInfo info = obj as NetworkDetectInfo;
                if (info != null)
                {
                    // 确保至少有一个项目处于启用状态
                    bool found = false;
                    foreach(var item in NetworkDetectInfoList)
                    {
                        if(item.Enable)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        ResultBox.Instance.ShowResult("ScreenCtl_DetectionNeedOne".GetResource(), Enum.ResultType.Information);
                        NLogHelper.LogDebug("启用或关闭网络检测,最少一个地址启用");
                        // 找到对应的项目并设置为启用状态
                        var foundItem = NetworkDetectInfoList.FirstOrDefault(x => x.UUID == info.UUID);
                        if (foundItem != null)
                        {
                            foundItem.Enable = true;
                        }
                        else
                        {
                            NLogHelper.LogDebug(string.Format("未找到选中项:{0}", info.Address));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 添加网络检测
        /// </summary>
        public ICommand AddNDInfo
        {
            get
            {
                return new DelegateCommand<Object>(OnAddNDInfo);
            }
        }
        private void OnAddNDInfo(Object obj)
        {
            // Adds an enabled type 0 row in edit mode with an empty address. The empty address
            // disables both Apply and Add until it is filled in. Index is the current count plus
            // 1, or 1 when the list is null.
            var newItem = new NetworkDetectInfo
            {
                Index = NetworkDetectInfoList?.Count + 1 ?? 1,
                Address = string.Empty,
                Enable = true,
                Type = 0,
                IsDelete = true,
                IsEdit = true,
                IsURLEdit = true,
                UUID = Guid.NewGuid()
            };

            if (NetworkDetectInfoList == null)
            {
                NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
            }

            NetworkDetectInfoList.Add(newItem);
            CheckBtnEnable();

            NewRowIndex = NetworkDetectInfoList.Count - 1;
        }

        /// <summary>
        /// 回读网络检测信息
        /// </summary>
        private void LoadNetworkDetectInfo()
        {
            // Issues the read with the loading indicator on. On success the rows are rebuilt and
            // Apply is disabled; on failure -1004 selects the no-response text and any other code
            // the response-error text.
            IsDetectionBtnRotating = false;
            IsDetectionError = false;
            IsDetectionLoading = true;
            NetWorkService.Instance.GetNetDetectionInfo((result) =>
            {
                IsDetectionLoading = false;
                if (result != null && result.IsSuccess)
                {
                    IsDetectionError = false;
                    IsDetectionBtnEnabled = false;
                    NLogHelper.LogDebug("获取网络检测成功");
                    if (result.Data != null)
                    {
                        GetNDValue(result.Data);
                    }
                }
                else
                {
                    IsDetectionError = true;
                    NLogHelper.LogDebug("获取网络检测失败");
                    if (result?.Code == -1004)
                    {
                        DetectionErrorMsg = "ScreenCtl_GetNoResponse".GetResource();
                    }
                    else
                    {
                        DetectionErrorMsg = "ScreenCtl_GetResponseError".GetResource();
                    }
                }
            });
        }

        private void GetNDValue(NetworkDetection nd)
        {
            // Rebuilds the rows on the UI thread from the device's configs. Index is computed
            // before each Add, so rows are numbered from 1.
            Application.Current.Dispatcher.Invoke(() =>
            {

                if (NetworkDetectInfoList == null)
                {
                    NetworkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
                }
                    NetworkDetectInfoList?.Clear();
                    foreach (NetworkConfig networkConfig in nd.networkConfigs)
                    {
                        NetworkDetectInfoList.Add(new NetworkDetectInfo
                        {
                            Address = networkConfig.address,
                            Enable = networkConfig.enable,
                            Type = networkConfig.type,
                            IsDelete = false,
                            IsEdit = false,
                            IsURLEdit = false,
                            UUID = Guid.NewGuid(),
                            Index = NetworkDetectInfoList.Count + 1,
                        });
                    }

                    // Type 0 rows become deletable and editable. Type 2 rows show the localized
                    // CloudPlatform text instead of their address, which SetNetDetectionInfo
                    // blanks again before sending.
                    foreach (NetworkDetectInfo info in NetworkDetectInfoList)
                    {
                        //判断设备是否为内置检测项
                        if (info.Type == 0)
                        {
                            info.IsDelete = true;
                            info.IsEdit = true;
                        }
                        else if (info.Type == 2)
                        {
                            info.Address = "CloudPlatform".GetResource();
                        }
                    }
                });
            // The snapshot is taken after the type 2 text replacement, so it matches the displayed
            // rows and no change is reported right after loading.
            NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());
            CheckBtnEnable();
        }


        /// <summary>
        /// 设置网络检测信息
        /// </summary>
        void SetNetDetectionInfo()
        {
            // Removes rows with blank addresses from the live list first, then builds one config
            // per remaining row. On success the snapshot is replaced by deep clones of the rows;
            // on failure Apply is enabled again.
            IsDetectionBtnRotating = true;
            IsDetectionBtnEnabled = false;
            NetworkDetection networkDetection = new NetworkDetection();

            // The rows are copied first so removal does not modify the collection being
            // enumerated.
            var infoToRemove = new ObservableCollection<NetworkDetectInfo>();
            foreach (NetworkDetectInfo info in NetworkDetectInfoList)
            {
                infoToRemove.Add(info);
            }
            foreach (NetworkDetectInfo info in infoToRemove)
            {
                if (string.IsNullOrWhiteSpace(info.Address))
                {
                    NetworkDetectInfoList.Remove(info);
                    IsNDAddEnable = true;
                }
            }
            foreach (NetworkDetectInfo info in NetworkDetectInfoList)
            {
                networkDetection.networkConfigs.Add(new NetworkConfig
                {
                    address = info.Address,
                    enable = info.Enable,
                    type = info.Type,
                });
            }
            // Type 2 addresses are blanked only in the outgoing configs; the rows keep their
            // display text.
            foreach (NetworkConfig config in networkDetection.networkConfigs)
            {
                if (config.type == 2)
                {
                    config.address = "";
                }
            }
            NetWorkService.Instance.SetNetDetectionInfo(networkDetection, (result) =>
            {
                IsDetectionBtnRotating = false;
                if (result != null && result.IsSuccess)
                {
                    NetworkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>(NetworkDetectInfoList.Select(item => item.DeepClone()).ToList());
                    NLogHelper.LogDebug("设置网络检测成功");
                    ResultBox.Instance.ShowResult("Debug_SetSuccessTip".GetResource());
                }
                else
                {
                    IsDetectionBtnEnabled = true;
                    NLogHelper.LogDebug("设置网络检测失败");
                    if (result?.Code == -1004)
                    {
                        ResultBox.Instance.ShowResult("ScreenCtl_SetErrorTimeout".GetResource(), Enum.ResultType.Error);
                    }
                    else
                    {
                        ResultBox.Instance.ShowResult("ScreenCtl_SetReturnErrorCode".GetResource(), Enum.ResultType.Error);
                    }
                }
            });
        }

        /// <summary>
        /// 判断按钮是否可以启用
        /// </summary>
        private void CheckBtnEnable()
        {
            // 更新相关按钮可用性
            CheckUsingBtnEnable();
            // Runs after every relevant change: row edits, additions, removals, loads and list
            // replacement.
            CheckAddBtnEnable();
        }

        /// <summary>
        /// 检测应用按钮可用性
        /// </summary>
        private void CheckUsingBtnEnable()
        {
            // 只要有编辑未保存，按钮就不可用（包括 Address 合法但仍在编辑区的情况）
            bool hasInvalidOrEditing = NetworkDetectInfoList.Any(item =>
                item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);

            // Apply is enabled only when no row is invalid, blank or in edit mode, and the rows
            // differ from the snapshot: either the counts differ, or a pair at the same position
            // differs in address or enable. Rows are paired by position, so two swapped rows count
            // as a change.
            bool hasChange = NetworkDetectInfoList.Count != NetworkDetectInfoListBack.Count ||
                             NetworkDetectInfoList.Zip(NetworkDetectInfoListBack, (a, b) => !a.EqualsByAddressAndEnable(b)).Any(diff => diff);

            IsDetectionBtnEnabled = !hasInvalidOrEditing && hasChange;
            NLogHelper.LogDebug("更新网络检测应用可用性：" + IsDetectionBtnEnabled);
        }

        /// <summary>
        /// 检测添加按钮可用性
        /// </summary>
        private void CheckAddBtnEnable()
        {
            // 与应用一致：编辑中或未保存合法地址时不可添加
            bool hasInvalidOrEditing = NetworkDetectInfoList.Any(item =>
                item.ValidError || string.IsNullOrEmpty(item.Address) || item.IsURLEdit);

            // 尚未达上限 且 没有未完成/无效的编辑
            bool affordUnderCap = NetworkDetectInfoList.Where(x => x.Type == 0).ToList().Count < 3;
            // At most three user-added (type 0) rows are allowed; other types do not count.
            // Example: three type 0 rows plus one type 2 row disables Add.
            IsNDAddEnable = affordUnderCap && !hasInvalidOrEditing;

            NLogHelper.LogDebug("更新网络检测应用可用性：" + IsNDAddEnable);
        }

        #endregion

        #region 弹出弹窗

        /// <summary>
        /// 全局对话窗
        /// </summary>
        /// <param name="dialogType">对话窗类型</param>
        /// <param name="content">内容</param>
        /// <param name="contentTip">说明</param>
        /// <param name="confirmCallback">确认回调</param>
        /// <param name="cancelCallback">取消回调</param>
        private void ShowDialogWindow(DialogType dialogType, string content = "", string contentTip = "", Action confirmCallback = null, Action cancelCallback = null)
        {
            // The dialog is modal; ShowDialog blocks until it closes, which OnApply relies on when
            // it reads its confirmed flag. Empty texts are replaced with the generic warning
            // texts. If the window's DataContext is not a DialogBoxViewModel, nothing is shown and
            // neither callback is assigned.
            DialogWindow dialogBoxMainWindow = new DialogWindow(true);
            if (dialogBoxMainWindow.DataContext is DialogBoxViewModel dbVM)
            {
                dbVM.SetDialogType(dialogType);
                if (string.IsNullOrEmpty(content))
                {
                    content = "ScreenCtl_CommonWarning".GetResource();
                }
                if (string.IsNullOrEmpty(contentTip))
                {
                    contentTip = "ScreenCtl_CommonWarningmsg".GetResource();
                }
                dbVM.Content = content;
                dbVM.ContentTip = contentTip;
                dbVM.TipsVisibility = Visibility.Visible;
                dbVM.CancelCallback = cancelCallback;
                dbVM.ConfirmCallback = confirmCallback;
                dialogBoxMainWindow.ShowDialog();
            }
        }
        /// <summary>
        /// 是否二次确认:0:设置有线参数；1：设置AP参数；2：设置Wifi参数
        /// </summary>
        /// <param name="connectionType"></param>
        /// <returns></returns>
        private bool IsSpecificConnection(int connectionType)
        {
            bool flag = false;
            if (DeviceModel is TreeDeviceItemModel tt)
            {
                switch (connectionType)
                {
                    case 0:
                        if (tt.DeviceModel.IpBeans != null)
                        {
                            DeviceConnectInfo deviceConnectInfo = tt.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            if (deviceConnectInfo != null && deviceConnectInfo.type == DeviceConnectType.Primary_Himalaya)
                            {
                                flag = true;
                            }
                        }
                        else 
                        {
                            if (DeviceModel.IpAddress == lastIP)
                            {
                                flag = true;
                            }
                        }
                        break;
                    case 1:
                        if (tt.DeviceModel.IpBeans != null)
                        {
                            DeviceConnectInfo deviceConnectInfo = tt.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            if (deviceConnectInfo != null && deviceConnectInfo.type == DeviceConnectType.Secondary_Himalaya)
                            {
                                flag = true;
                            }
                        }
                        else 
                        {
                            if (DeviceModel.IpAddress != lastIP && (DeviceModel.IpAddress.IndexOf("192.168.41") != -1 || DeviceModel.IpAddress.IndexOf("192.168.42") != -1))
                            {
                                flag = true;
                            }
                        }
                        break;
                    case 2:
                        if (tt.DeviceModel.IpBeans != null)
                        {
                            DeviceConnectInfo deviceConnectInfo = tt.DeviceModel.IpBeans.Find(x => x.ip == DeviceModel.IpAddress);
                            if (deviceConnectInfo != null && deviceConnectInfo.type == DeviceConnectType.Backup_Himalaya)
                            {
                                flag = true;
                            }
                        }
                        else 
                        {
                            if (DeviceModel.IpAddress != lastIP && DeviceModel.IpAddress.IndexOf("192.168.41") == -1 && DeviceModel.IpAddress.IndexOf("192.168.42") == -1)
                            {
                                flag = true;
                            }
                        }
                        break;
                    default:
                        flag = false;
                        break;
                }

            }
            NLogHelper.LogDebug("当前连接类型：" + connectionType + "，是否二次确认：" + flag);
            return flag;
        }





        #endregion
    }
}
