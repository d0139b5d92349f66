/*
 * The view model behind a device's network settings page. It holds connection-state flags, wired
 * Ethernet fields and per-tab load and apply logic. When the tree selection changes, it drops the
 * WebSocket handlers for the previous device's serial, resets the flags, loads the new device's
 * data and subscribes to its device_net topic, whose messages update the flags. A background loop
 * polls the WiFi list for as long as IsTimerrunning stays true. The OnPropertyChanged override
 * compares edited wired fields with the EthernetConfigBack baseline to enable the wired apply
 * button, and sends AP field edits to RefreshApApplyState.
 */
using Config;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Utils;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
public partial class NetworkControlVM : AbsSettingControlViewModel
{
    #region 变量
    /// <summary>
    /// Tag passed when registering and unregistering WebSocket handlers, so unregistering by
    /// serial, topic and tag removes only the handlers this view model added.
    /// </summary>
    private const string WsHandlerTag = nameof(NetworkControlVM);

    #region 当前状态
    /// <summary>
    /// Last NetworkType received from device_net, -1 until the first message; after each update it
    /// is passed to _currentStatusAction if one is set.
    /// </summary>
    private int _currentStatus = -1;
    private System.Action<int> _currentStatusAction;
    #endregion


    /// <summary>
    /// Tab index read by OnApply and LoadSingleData: 0 runs the wired calls, 1 the WiFi calls, 2
    /// delegates to FourGVM, 3 runs the AP calls.
    /// </summary>
    private int _selectIndex = 0;
    /// <summary>
    /// 网络tab切换
    /// </summary>
    public int SelectTabIndex
    {
        get => _selectIndex;
        set
        {
            _selectIndex = value;
            RaisePropertyChanged(nameof(SelectTabIndex));
        }
    }



    /// <summary>
    /// Set true only when a device_net message reports NetworkType 0.
    /// </summary>
    private bool _isWireConnectedNoWeb = false;
    /// <summary>
    /// 有线连接无网络模式
    /// </summary>
    public bool IsWireConnectedNoWeb
    {
        get => _isWireConnectedNoWeb;
        set
        {
            _isWireConnectedNoWeb = value;
            RaisePropertyChanged(nameof(IsWireConnectedNoWeb));
        }
    }


    #region 其他2
    private bool _isSupportDetection = false;
    /// <summary>
    /// 支持网络检测
    /// </summary>
    public bool IsSupportDetection
    {
        get => _isSupportDetection;
        set
        {
            _isSupportDetection = value;
            RaisePropertyChanged(nameof(IsSupportDetection));
        }
    }
    #endregion


    #region 有线连接属性
    private bool _isWireConnected = false;
    public bool IsWireConnected
    {
        get => _isWireConnected;
        set
        {
            _isWireConnected = value;
            RaisePropertyChanged(nameof(IsWireConnected));
        }
    }
    /// <summary>
    /// Starts false, is set from VideoVersion2 when a device is selected, and is forced true by any
    /// device_net message.
    /// </summary>
    private bool _isSupportWireConnected = false;
    public bool IsSupportWireConnected
    {
        get => _isSupportWireConnected;
        set
        {
            _isSupportWireConnected = value;
            RaisePropertyChanged(nameof(IsSupportWireConnected));
        }
    }

    #endregion

    #region 无线WIFI
    private bool _isWifiConnected = false;
    public bool IsWifiConnected
    {
        get => _isWifiConnected;
        set
        {
            _isWifiConnected = value;
            RaisePropertyChanged(nameof(IsWifiConnected));
        }
    }

    private bool _isSupportWifiConnected = false;
    public bool IsSupportWifiConnected
    {
        get => _isSupportWifiConnected;
        set
        {
            _isSupportWifiConnected = value;
            RaisePropertyChanged(nameof(IsSupportWifiConnected));
        }
    }
    #endregion

    #region 4G连接属性
    private bool _is4GConnected = false;
    public bool Is4GConnected
    {
        get => _is4GConnected;
        set
        {
            _is4GConnected = value;
            RaisePropertyChanged(nameof(Is4GConnected));
        }
    }
    /// <summary>
    /// Created in the constructor; tab 2 in OnApply and LoadSingleData dereferences it without a
    /// null check.
    /// </summary>
    public FourGViewModel? FourGVM { get; set; }

    #endregion

    /// <summary>
    /// Plain public field, so assigning it raises no change notification.
    /// </summary>
    public bool IsNetworkPageVisible = false;
    #endregion

    public override string GetTitle()
    {
        return Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("Control_Network");
    }

    /// <summary>
    /// 应用当前tab的设置
    /// </summary>
    public override Task<bool> OnApply()
    {
        // Tab 1 has no case here, so applying from the WiFi tab only runs network detection. The
        // wired and AP applies run only when their buttons are enabled, that is, when edits differ
        // from the loaded values.
        switch (SelectTabIndex)
        {
            case 0:
                if (IsOnLineBtnEnabled)
                {
                    OnDHCPSet(null);
                }
                break;
            case 2:
                FourGVM.ApplyDeviceKeyCommand.Execute(null);
                break;
            case 3:
                if (IsAPBtnEnabled)
                {
                    OnApply(null);
                }
                break;
        }
        // Network detection settings are applied whichever tab is selected, provided their button
        // is enabled.
        if (IsDetectionBtnEnabled)
        {
            OnApplyND(null);
        }
        // Returns false whatever the individual applies did.
        return Task.FromResult(false);
    }

    /// <summary>
    /// 回读
    /// </summary>
    public override Task<bool> OnReadBack()
    {
        // Readback reloads only the selected tab plus detection info, not everything LoadData
        // loads.
        LoadSingleData();
        return Task.FromResult(false);
    }

    /// <summary>
    /// 加载当前tab的数据
    /// </summary>
    public void LoadSingleData()
    {
        switch (SelectTabIndex)
        {
            case 0:
                LoadOnLineInfo();
                break;
            case 1:
                OnLoadWIFI();
                break;
            case 2:
                FourGVM.LoadedCommand.Execute(null);
                break;
            case 3:
                onLoadAPInfo();
                break;
        }
        // Detection info is reloaded after the tab's own data on every call.
        LoadNetworkDetectInfo();
    }

    private TreeItemModel _deviceModel;

    public TreeItemModel DeviceModel
    {
        get => _deviceModel;
        set
        {
            SetProperty(ref _deviceModel, value);
        }
    }

    #region 其他
    /// <summary>
    /// Controls the WiFi polling loop: OnTimeGetWifiList starts it only while this is false, and
    /// setting it false ends the loop after its current iteration.
    /// </summary>
    public bool IsTimerrunning = false;
    #endregion


    public NetworkControlVM()
    {
        NLogHelper.LogDebug("网络控制VM构造");
        // These lists are rebuilt in LanguageChanged, because their item text follows the app
        // language.
        DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());//下拉框dhcp
        ChannelList = new ObservableCollection<MemberValue>(GetChannelList());//下拉框信道
        ApPowerModeList = new ObservableCollection<MemberValue>(GetApPowerModeType());//下拉框apPower
        WSGpsModel = new WSGpsInfo();
        FourGVM = new FourGViewModel();
        // _networkDetectInfoList is observed so its handler runs whenever entries are added or
        // removed.
        _networkDetectInfoList.CollectionChanged += NetworkDetectInfoList_CollectionChanged;
        //语言更新的时候
        CommonAppConfig.AppLanguageChanged -= LanguageChanged;
        CommonAppConfig.AppLanguageChanged += LanguageChanged;
        // Each event is unsubscribed before it is subscribed, so this instance holds at most one
        // registration per event even if this code runs again.
        CommonAppConfig.AppThemeTypeChanged -= ThemeTypeChanged;
        CommonAppConfig.AppThemeTypeChanged += ThemeTypeChanged;
    }

    private void ThemeTypeChanged(object? sender, AppThemeType e)
    {
        // A theme change reloads the wired section.
        LoadOnLineInfo();
    }

    /// <summary>
    /// 语言切换
    /// </summary>
    private void LanguageChanged(object? sender, LanguageType e)
    {
        // New lists replace the old ones, so the selection is restored by the recorded Mvalue,
        // falling back to the first item. For example, if Mvalue 1 was selected before the switch,
        // the new list's item with Mvalue 1 is selected again.
        DHCPList = new ObservableCollection<MemberValue>(GetDHCPList());
        ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
        DHCPSelect = DHCPList.FirstOrDefault(x => x.Mvalue == _DHCPSelectRecordMValue) ?? DHCPList[0];
        Channel = ChannelList.FirstOrDefault(x => x.Mvalue == _channelMValueRecord) ?? ChannelList[0];

        //4G的IMEI也要对应更新语言
        NetworkDetectInfo? cloudNetwork = NetworkDetectInfoList.FirstOrDefault(x => x.Type == 2); //2024-04-09 检测模块第3个为云端
        // Only the detection entry with Type 2 has its Address replaced with the localized cloud
        // platform text; if there is no such entry, nothing changes.
        if (cloudNetwork != null)
            cloudNetwork.Address = Brireria.Base.Utils.Helper.ResourceDictionaryManager.GetResource("CloudPlatform");
        // The 4G section is reloaded so its text also follows the new language.
        OnLoadFourG();
    }

    /// <summary>
    /// 加载数据
    /// </summary>
    public void LoadData()
    {
        NLogHelper.LogDebug("网络控制初始化加载数据");
        // OnTimeGetWifiList returns at once if the polling loop is already running, so calling
        // LoadData repeatedly starts at most one loop per running period.
        LoadOnLineInfo();
        OnLoadFourG();
        onLoadAPInfo();
        OnLoadWIFI();
        OnTimeGetWifiList();
        LoadNetworkDetectInfo();
        LoadGPSInfo();
    }

    public override void OnTreeItemModelChanged(TreeItemModel model)
    {
        // The old serial is read before DeviceModel is replaced, so the handlers registered for
        // the previously selected device can still be removed.
        string? previousSn = (DeviceModel as TreeDeviceItemModel)?.DeviceModel.Sn;
        base.OnTreeItemModelChanged(model);
        // 先退订上一条龙的 topic（在 Brireria-Core-Device 的 WebSocketManager 上）。
        // 按精确 topic 退订，只影响本 VM 注册的条目，不会波及公共消费者（如 DeviceStorageStatusVM）。
        UnregisterDeviceNetAndGpsTopics(previousSn);
        // Connection flags are cleared so the old device's state is not shown before the new
        // device sends a device_net message.
        IsWifiConnected = false;//连接上新的设备后置成false
        IsWireConnected = false;
        Is4GConnected = false;
        ResetWifiModuleInstallState();
        NLogHelper.LogDebug($"选中变更了，网络控制，当前选中是:{model?.Name}");
        if (model is TreeDeviceItemModel deviceItem)
        {
            DeviceModel = deviceItem;
            // Wired and WiFi support both come from VideoVersion2 and are false if any link in the
            // chain is null; device_net messages can later set them true.
            IsSupportWireConnected = deviceItem.DeviceModel?.SFConfig?.ConfigInfo?.VideoSource?.VideoVersion2 == true;
            IsSupportWifiConnected = IsSupportWireConnected;
            NetWorkService.Instance.SetDeviceModel(deviceItem.DeviceModel);
            if (deviceItem.DeviceModel?.SFConfig != null)
            {
                // This runs only when SFConfig is present; otherwise IsSupportDetection keeps
                // whatever value it had for the previous device.
                IsSupportDetection = deviceItem.DeviceModel.SFConfig.ConfigInfo?.Network.IsSupportDetection ?? false;
            }
            // LoadData runs between two SetDeviceModel calls, and the subscription is made last,
            // after the initial loads have started.
            LoadData();
            NetWorkService.Instance.SetDeviceModel(deviceItem.DeviceModel);
            Subcribe();
        }
        else
        {
            NLogHelper.LogDebug($"选中分组，网络控制，不处理:{model?.Name}");
            DeviceModel = null;
            // Selecting a group stops the WiFi polling loop and clears the support flags; the
            // connection flags were already reset above.
            IsTimerrunning = false;//停止定时拿wifi列表
            IsSupportWireConnected = false;
            IsSupportWifiConnected = false;
        }
    }

    public void Subcribe()
    {
        // Returns without subscribing when no device is selected or its serial is empty.
        if (DeviceModel is not TreeDeviceItemModel deviceModel || string.IsNullOrEmpty(deviceModel.DeviceModel.Sn))
        {
            return;
        }

        // Registers a device_net handler for this serial under WsHandlerTag; the callback also
        // checks the topic string before handling the message.
        WebSocketManager.Instance.RegisterTopicHandler(deviceModel.DeviceModel?.Sn, MessageTopic.device_net, true, (string topic, string sn, ReadOnlyMemory<byte> data) =>
        {
            if (topic == MessageTopic.device_net.ToString())
            {
                // Receiving any device_net message marks both wired and WiFi as supported, even if
                // its payload fails to parse.
                IsSupportWifiConnected = true;//只要收到过消息 說明支持
                IsSupportWireConnected = true;//只要收到过消息 說明支持

                // The payload is read as UTF-8 JSON into a WSMessage wrapper; a null message or
                // null data leaves all state unchanged.
                WSMessage<WSNetworkState>? wsMessage = Brireria.Base.Utils.Helper.iJsonConvert.DeserializeObject<WSMessage<WSNetworkState>>(System.Text.Encoding.UTF8.GetString(data.Span));
                NLogHelper.LogDebug($"收到消息:{wsMessage}");
                WSNetworkState wsNetworkState = wsMessage?.data;
                if (wsNetworkState != null)
                {
                    NLogHelper.LogDebug($"收到消息device_net:{Brireria.Base.Utils.Helper.iJsonConvert.SerializeObject(wsNetworkState, Formatting.Indented)}");
                    // NetworkType 0 means wired without internet, 1 wired, 3 4G. Any other value,
                    // such as 2, clears all three flags. IsWifiConnected is never set here.
                    IsWireConnectedNoWeb = wsNetworkState.NetworkType == 0;
                    IsWireConnected = wsNetworkState.NetworkType == 1;
                    Is4GConnected = wsNetworkState.NetworkType == 3;
                    _currentStatus = wsNetworkState.NetworkType;
                    _currentStatusAction?.Invoke(_currentStatus);
                }
            }
        }, WsHandlerTag);
    }

    /// <summary>
    /// 退订本 VC 注册在 WebSocketManager 上的所有 device_net / GPS topic（精确匹配，不影响公共消费者）。
    /// </summary>
    private void UnregisterDeviceNetAndGpsTopics(string? sn)
    {
        // Skipped for a null or empty serial, as happens on the first selection when there was no
        // previous device.
        if (string.IsNullOrEmpty(sn))
        {
            return;
        }
        var wsM = WebSocketManager.Instance;
        // Removes both the device_net and NetWorkGPS_Topic entries for this serial, matching only
        // those registered with WsHandlerTag.
        wsM.UnregisterTopicHandler(sn, MessageTopic.device_net, WsHandlerTag);
        wsM.UnregisterTopicHandler(sn, MessageTopic.NetWorkGPS_Topic, WsHandlerTag);
    }


    public override void OnUnLoad()
    {
        base.OnUnLoad();
        NLogHelper.LogDebug("网络控制VM，卸载");
        // Unloading stops the WiFi polling loop as well as removing this device's topic handlers.
        IsTimerrunning = false;
        if (DeviceModel is TreeDeviceItemModel deviceItem && !string.IsNullOrEmpty(deviceItem.DeviceModel.Sn))
        {
            UnregisterDeviceNetAndGpsTopics(deviceItem.DeviceModel.Sn);
        }
    }

    //Wifi列表定时刷新
    private void OnTimeGetWifiList()
    {
        if (IsTimerrunning == true)
        {
            return;
        }
        IsTimerrunning = true;
        // The polling loop runs through TaskAsyncHelper and calls the synchronous WiFi list fetch
        // on each iteration.
        Brireria.Base.Utils.Helper.TaskAsyncHelper.Run<bool>(() =>
        {
            while (IsTimerrunning)
            {
                // Each iteration fetches and applies the list, then waits out the rest of
                // _timersyscle seconds. For example, with a 5-second cycle and a 1.2-second fetch
                // it waits 3800 ms; if the fetch takes longer than the cycle, the next iteration
                // starts at once.
                DateTime dtBegin = DateTime.Now;
                var ret = NetWorkService.Instance.GetWifiListSync();
                if (ret != null && ret.IsSuccess)
                {
                    UpdateWiFiList(ret.Data.WifiList);
                    NLogHelper.LogDebug("获取WIFI列表接口返回【成功】:数量" + ret.Data.WifiList.Count);
                }
                else
                {
                    NLogHelper.LogDebug("获取WIFI列表接口返回【失败】" + ret);
                }

                try
                {
                    double dt = DateTime.Now.Subtract(dtBegin).TotalSeconds;//计算两个时间的差值
                    if (dt < _timersyscle)
                    {
                        Task.Delay((int)Math.Round((_timersyscle - dt) * 1000)).Wait();
                    }
                }
                catch (Exception ex)
                {
                    // If computing or waiting for the delay throws, the loop waits one full cycle
                    // instead.
                    Task.Delay(_timersyscle * 1000).Wait();
                }
            }
            // Reached only after IsTimerrunning has been set false.
            return true;
        });
    }

    /// <summary>
    /// 监听属性变化
    /// </summary>
    /// <param name="e"></param>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Change tracking is suppressed while IsOnLineLoading is true, so filling the fields from
        // the device does not enable the apply button.
        if (IsOnLineLoading == false)
        {
            switch (e.PropertyName)
            {
                case nameof(DHCPSelect):
                case nameof(Ip):
                case nameof(SubnetMask):
                case nameof(Gateway):
                case nameof(Dns):
                case nameof(DnsT):
                    if (EthernetConfigBack != null)
                    {
                        if ((DHCPSelect?.Mvalue == 0) != EthernetConfigBack.DHCPEnabled ||
                            Ip != EthernetConfigBack.IpAddress ||
                            SubnetMask != EthernetConfigBack.SubnetMask ||
                            Gateway != EthernetConfigBack.DefaultGateway ||
                            Dns != (EthernetConfigBack.Dns?.FirstOrDefault() ?? "") ||
                            DnsT != (EthernetConfigBack.Dns?.LastOrDefault() ?? "")
                        )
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
                        // Without a baseline there is nothing to compare against, so the button
                        // stays disabled.
                        IsOnLineBtnEnabled = false;
                    }
                    break;
            }

        }

        //基站
        if (IsAPLoading == false)
        {
            // AP field edits are handled only while IsAPLoading is false; the enable decision
            // itself is made in RefreshApApplyState.
            switch (e.PropertyName)
            {
                case nameof(Name):
                case nameof(PassWord):
                case nameof(IsApWallOpen):
                case nameof(IsAPOpen):
                case nameof(Channel):
                case nameof(ApPowerMode):
                    RefreshApApplyState();
                    break;
            }

        }


    }

    #region 有线网络参数
    private bool _isParamEnabled = false;
    /// <summary>
    /// DHCP 参数是否可修改
    /// </summary>
    public bool IsParamEnabled
    {
        get => _isParamEnabled;
        set
        {
            SetProperty(ref _isParamEnabled, value);
        }
    }


    private string _ip;
    public string Ip
    {
        get => _ip;
        set
        {
            SetProperty(ref _ip, value);
        }
    }

    private string _subnetMask;
    public string SubnetMask
    {
        get => _subnetMask;
        set
        {
            SetProperty(ref _subnetMask, value);
        }
    }

    private string _gateway;
    public string Gateway
    {
        get => _gateway;
        set
        {
            SetProperty(ref _gateway, value);
        }
    }

    private string _dns;
    public string Dns
    {
        get => _dns;
        set
        {
            SetProperty(ref _dns, value);
        }
    }

    private bool _isIPEnabled;
    /// <summary>
    /// 获取IP地址,即：是否开启DHCP设置
    /// </summary>
    public bool IsIPEnabled
    {
        get => _isIPEnabled;
        set
        {
            SetProperty(ref _isIPEnabled, value);
        }
    }
    private string lastIP;

    private string _dnsT;
    public string DnsT
    {
        get => _dnsT;
        set
        {
            SetProperty(ref _dnsT, value);
        }
    }

    private bool _isSupportMultiDns;
    /// <summary>
    /// 主备DNS
    /// </summary>
    public bool IsSupportMultiDns
    {
        get => _isSupportMultiDns;
        set
        {
            SetProperty(ref _isSupportMultiDns, value);
        }
    }

    /// <summary>
    /// Starts true, so the button is enabled until the first wired property change runs the
    /// comparison.
    /// </summary>
    private bool _isOnLineBtnEnabled = true;
    public bool IsOnLineBtnEnabled
    {
        get => _isOnLineBtnEnabled;
        set
        {
            SetProperty(ref _isOnLineBtnEnabled, value);
        }
    }

    private bool _isOnLineBtnRotating;
    /// <summary>
    /// 转圈
    /// </summary>
    public bool IsOnLineBtnRotating
    {
        get => _isOnLineBtnRotating;
        set
        {
            SetProperty(ref _isOnLineBtnRotating, value);
        }
    }

    private bool _isOnLineLoading;
    /// <summary>
    /// 加载
    /// </summary>
    public bool IsOnLineLoading
    {
        get => _isOnLineLoading;
        set
        {
            SetProperty(ref _isOnLineLoading, value);
        }
    }

    private bool _isOnLineError;
    /// <summary>
    /// 错误
    /// </summary>
    public bool IsOnLineError
    {
        get => _isOnLineError;
        set
        {
            SetProperty(ref _isOnLineError, value);
        }
    }

    private string _OnLineErrorMsg;
    public string OnLineErrorMsg
    {
        get => _OnLineErrorMsg;
        set
        {
            SetProperty(ref _OnLineErrorMsg, value);
        }
    }

    private ObservableCollection<MemberValue> _DHCPList;
    public ObservableCollection<MemberValue> DHCPList
    {
        get => _DHCPList;
        set
        {
            SetProperty(ref _DHCPList, value);
        }
    }

    /// <summary>
    /// Last non-null DHCP Mvalue selected; LanguageChanged uses it to restore the selection after
    /// rebuilding DHCPList.
    /// </summary>
    private int _DHCPSelectRecordMValue = 0;
    private MemberValue _DHCPSelect;

    public MemberValue DHCPSelect
    {
        get => _DHCPSelect;
        set
        {
            if (value != null && _DHCPSelectRecordMValue != value.Mvalue)
            {
                _DHCPSelectRecordMValue = value.Mvalue;
            }
            SetProperty(ref _DHCPSelect, value);
        }
    }

    private EthernetConfiguration _ethernetConfig;
    /// <summary>
    /// 有线网的配置
    /// </summary>
    public EthernetConfiguration EthernetConfig//有线
    {
        get => _ethernetConfig;
        set
        {
            SetProperty(ref _ethernetConfig, value);
        }
    }

    /// <summary>
    /// Baseline wired configuration that OnPropertyChanged compares the edited fields against.
    /// </summary>
    private EthernetConfiguration _ethernetConfigBack;
    /// <summary>
    /// 备份的
    /// </summary>
    public EthernetConfiguration EthernetConfigBack
    {
        get => _ethernetConfigBack;
        set
        {
            SetProperty(ref _ethernetConfigBack, value);
        }
    }

    /// <summary>
    /// 获取
    /// </summary>
    public ICommand DHCPGet => new DelegateCommand<object>(OnDHCPGet, (arg) => true);

    /// <summary>
    /// The command parameter is ignored; the call reloads the wired settings from the device.
    /// </summary>
    public void OnDHCPGet(object obj)
    {
        LoadOnLineInfo();
    }
    #endregion

}
