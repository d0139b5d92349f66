/*
 * Drives the 4G, GPS and Wi-Fi parts of a device network settings view model. It reads what the
 * device supports from the selected device's SFConfig and fetches live state through
 * NetWorkService callbacks. GPS loading checks support and reads the current data once; on success
 * it subscribes to WebSocket GPS pushes that keep WSGpsModel current. Wi-Fi loading first checks
 * whether the Wi-Fi sub-board is installed, then reads the on/off state, and only after that
 * refetches the access point list so connected entries can be judged against IsWifiOpen. The list
 * is rebuilt on the UI dispatcher, sorted, filtered by WIFIFilter and published to the static
 * WifiListChanged event.
 */
using brireria.Core.Device.Control.NetWork;
using Brireria.Base.Log;
using Brireria.Base.Network.WebSocket;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.Enum;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Common.View;
using System.Linq.Expressions;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        #region 属性       

        /// <summary>
        /// Shows the 4G tab only when the bound item is a TreeDeviceItemModel whose SFConfig
        /// reports mobile network support; in every other case the tab is hidden. Whenever the tab
        /// ends up hidden while tab index 2 is selected, the selection falls back to index 0 so the
        /// view does not stay on a hidden tab.
        /// </summary>
        private void OnLoadFourG()
        {
            if (DeviceModel is TreeDeviceItemModel _deviceBindItemModel)
            {
                if (_deviceBindItemModel.DeviceModel.SFConfig != null)
                {
                    IsShow4G = _deviceBindItemModel.DeviceModel.SFConfig.ConfigInfo.Network.Mobile;
                    // The 4G child view model is loaded only when the tab is shown and FourGVM
                    // exists.
                    if (IsShow4G && FourGVM != null)
                    {
                        FourGVM.LoadedCommand.Execute(null);
                    }
                    if (SelectTabIndex == 2 && !IsShow4G)
                    {
                        SelectTabIndex = 0;
                    }
                }
                else
                {
                    // A device without SFConfig is treated as having no 4G, with the same tab
                    // fallback as the other branches.
                    IsShow4G = false;
                    if (SelectTabIndex == 2 && !IsShow4G)
                    {
                        SelectTabIndex = 0;
                    }
                }
            }
            else
            {
                IsShow4G = false;
                if (SelectTabIndex == 2 && !IsShow4G)
                {
                    SelectTabIndex = 0;
                }
            }
        }

        /// <summary>
        /// Bound visibility of the 4G tab; only OnLoadFourG sets it.
        /// </summary>
        public bool IsShow4G
        {
            get
            {
                return _isShow4G;
            }
            set => SetProperty(ref _isShow4G, value, nameof(IsShow4G));
        }

        /// <summary>
        /// True when the device config reports GPS support; LoadGPSInfo and SubscribeGPSData both
        /// recompute it.
        /// </summary>
        public bool IsGPSExsit
        {
            get { return _isGPSExsit; }
            set => SetProperty(ref _isGPSExsit, value, nameof(IsGPSExsit));
        }
        /// <summary>
        /// True from the start of a GPS load until GetGPSDataSync finishes, whether or not the read
        /// succeeded.
        /// </summary>
        public bool IsGPSReading
        {
            get { return _isGPSReading; }
            set => SetProperty(ref _isGPSReading, value, nameof(IsGPSReading));
        }

        /// <summary>
        /// Latest GPS data. LoadGPSInfo resets it to an empty WSGpsInfo, the one-off read replaces
        /// it, and each pushed message replaces it again.
        /// </summary>
        public WSGpsInfo WSGpsModel
        {
            get { return _wsGpsModel; }
            set => SetProperty(ref _wsGpsModel, value, nameof(WSGpsModel));
        }

        /// <summary>
        /// 终端GPS支持情况
        /// </summary>
        /// <returns></returns>
        private bool IsGPSSupport()
        {
            // A null device, a model that is not a TreeDeviceItemModel, or a missing SFConfig all
            // count as no GPS support.
            if (DeviceModel != null)
            {
                if (DeviceModel is TreeDeviceItemModel _deviceModel)
                {
                    var sfConfig = _deviceModel.DeviceModel.SFConfig;
                    if (sfConfig != null)
                    {
                        return sfConfig.ConfigInfo.TimeControl.GPS;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// 加载GPS信息
        /// </summary>
        private void LoadGPSInfo()
        {
            // Unsupported devices stop here with IsGPSReading untouched, so no reading indicator
            // is raised.
            IsGPSExsit = IsGPSSupport();

            if (!IsGPSExsit)
            {
                return;
            }
            IsGPSReading = true;

            WSGpsModel = new WSGpsInfo();
            // The returned task is not awaited, so LoadGPSInfo returns at once and GetGPSDataSync
            // clears IsGPSReading later.
            GetGPSDataSync();
        }

        private async Task GetGPSDataSync()
        {
            // When GPS is unsupported, the || short-circuits, GetGPSInfo is never called, and the
            // failure branch runs. Both branches clear IsGPSReading.
            if (!IsGPSExsit || !await GetGPSInfo())
            {
                NLogHelper.LogError("GetGPSInfo Failed！");
                IsGPSReading = false;

                return;
            }
            // The push subscription is set up only after a successful read, so a device that did
            // not answer gets no handler.
            NLogHelper.LogDebug("GetGPSInfo Success");
            IsGPSReading = false;

            // 监听GPS数据推送
            SubscribeGPSData();
        }
        /// <summary>
        /// 获取GPS数据
        /// </summary>
        /// <returns></returns>
        private Task<bool> GetGPSInfo()
        {
            // 使用TaskCompletionSource包装NetWorkService的异步方法
            var tcs = new TaskCompletionSource<bool>();
            // This checks the service's own DeviceModel, not this view model's.
            if (NetWorkService.Instance.DeviceModel == null)
            {
                tcs.SetResult(false);
                return tcs.Task;
            }

            // The callback-based service call is wrapped in a TaskCompletionSource. Each callback
            // path completes it once; without a device it completes with false at once.
            NetWorkService.Instance.GetGPSInfo(result =>
            {
                // A null result, a failure flag or null Data all complete the task with false and
                // leave WSGpsModel as it was.
                if (result != null && result.IsSuccess && result.Data != null)
                {
                    NLogHelper.LogDebug("回读GPS数据成功！");
                    WSGpsModel = result.Data;
                    tcs.SetResult(true);
                    return;
                }
                NLogHelper.LogError("回读GPS数据失败");
                tcs.SetResult(false);
            }
            );
            return tcs.Task;
        }

        /// <summary>
        /// 监听GPS主动推送
        /// </summary>
        private void SubscribeGPSData()
        {
            // Repeats the support check so registration does not depend on the caller having
            // checked it.
            IsGPSExsit = IsGPSSupport();

            if (!IsGPSExsit)
            {
                return;
            }
            if (DeviceModel is TreeDeviceItemModel _deviceModel)
            {
                // A device without a serial number cannot be keyed for the subscription, so
                // nothing is registered.
                if (string.IsNullOrEmpty(_deviceModel.DeviceModel.Sn))
                {
                    return;
                }
                // The handler is registered for this serial number and the GPS topic and tagged
                // with WsHandlerTag. The boolean argument is passed through as given.
                WebSocketManager.Instance.RegisterTopicHandler(_deviceModel.DeviceModel?.Sn, Core.Device.WebSocketChannel.Model.MessageTopic.NetWorkGPS_Topic, true, (topic, sn, data) =>
                {
                    // Messages whose serial differs from the current device's SN are dropped, so
                    // pushes for another device never overwrite WSGpsModel.
                    if (this.DeviceModel?.SN != sn)
                    {
                        NLogHelper.LogDebug($"收到消息:GPS message，DeviceModel?.SN != sn");
                        return;
                    }
                    // The topic arrives as a string and is compared with the enum's string form.
                    if (topic == Core.Device.WebSocketChannel.Model.MessageTopic.NetWorkGPS_Topic.ToString())
                    {
                        // The payload bytes are decoded as UTF-8 JSON into WSMessage<WSGpsInfo>. A
                        // null message or null data is only logged, and the last GPS value stays.
                        string GPSmessage = Encoding.UTF8.GetString(data.ToArray());
                        NLogHelper.LogDebug("收到消息:GPS message=" + GPSmessage);
                        WSMessage<WSGpsInfo> message = Base.Utils.Helper.iJsonConvert.DeserializeObject<WSMessage<WSGpsInfo>>(GPSmessage);
                        if (message != null)
                        {

                            if (message.data is WSGpsInfo wsGpsInfo)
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
                }, WsHandlerTag);
            }
        }
        #endregion 4G

        #region wifi模块未安装状态

        /// <summary>
        /// WIFI模块是否未安装，为true时Wifi-tab显示未安装提示。
        /// </summary>
        public bool IsWifiModuleNotInstalled
        {
            get => _isWifiModuleNotInstalled;
            set
            {
                // SetProperty returns true only on an actual change, so the dependent
                // IsWifiModuleContentEnabled notification is raised only then.
                if (SetProperty(ref _isWifiModuleNotInstalled, value, nameof(IsWifiModuleNotInstalled)))
                {
                    RaisePropertyChanged(nameof(IsWifiModuleContentEnabled));
                }
            }
        }

        /// <summary>
        /// 未安装时主体区域不可用（允许用户滚动至底部，不弹「无数据」提示）。
        /// </summary>
        public bool IsWifiModuleContentEnabled => !IsWifiModuleNotInstalled;

        private brireria.Core.Device.Model.Device.DeviceModel GetCurrentDeviceModel()
        {
            // Returns null when the bound item is not a TreeDeviceItemModel; WifiSubBoardSupport
            // receives that null as it is.
            return (DeviceModel as TreeDeviceItemModel)?.DeviceModel;
        }

        private void ResetWifiModuleInstallState()
        {
            IsWifiModuleNotInstalled = false;
        }

        /// <summary>
        /// Gates both the Wi-Fi and AP loads on the sub-board being present. isApFlow selects which
        /// loading and error flags a failed detection touches. onModuleReady may run synchronously
        /// or later inside the service callback.
        /// </summary>
        private void BeginWifiModuleDetection(Action onModuleReady, bool isApFlow)
        {
            // When detection is not supported for this device, the module is assumed present: the
            // install flag is cleared and the continuation runs at once.
            if (!WifiSubBoardSupport.IsDetectionSupported(GetCurrentDeviceModel()))
            {
                ResetWifiModuleInstallState();
                onModuleReady();
                return;
            }

            NetWorkService.Instance.GetWifiModuleExisted(result =>
            {
                // A null result maps to isSuccess false, code 0 and isExisted null before
                // classification.
                var isSuccess = result?.IsSuccess ?? false;
                var code = result?.Code ?? 0;
                var isExisted = result?.Data?.IsExisted;

                // Module missing: the loading flags of both flows are cleared, no error is set and
                // onModuleReady is not called, so the tab shows the not-installed state instead of
                // data.
                if (WifiSubBoardSupport.IsModuleNotInstalledDetectionResult(isSuccess, code, isExisted))
                {
                    IsWifiModuleNotInstalled = true;
                    IsAPLoading = false;
                    IsWIFILoading = false;
                    return;
                }

                // Module present: the continuation runs from inside the detection callback.
                if (WifiSubBoardSupport.IsModulePresentDetectionResult(isSuccess, isExisted))
                {
                    ResetWifiModuleInstallState();
                    onModuleReady();
                    return;
                }

                // Any other answer counts as a failed query, not a missing module, so the install
                // flag is cleared and the error goes to the flow that started detection.
                ResetWifiModuleInstallState();
                ApplyWifiModuleDetectionLoadFailure(isApFlow, code);
            });
        }

        private void ApplyWifiModuleDetectionLoadFailure(bool isApFlow, int code)
        {
            // For example, isApFlow true with code -1004 sets IsAPError and the no-response text.
            // Any other code gives the response-error text.
            if (isApFlow)
            {
                IsAPLoading = false;
                IsAPError = true;
                APErrorMsg = code == -1004
                    ? ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse")
                    : ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
            }
            else
            {
                // The Wi-Fi flow also forces the switch off and refetches the list. With
                // IsWifiOpen false, no entry is placed in the connected list.
                IsWIFILoading = false;
                IsWIFIError = true;
                IsWifiOpen = false;
                RefreshWifiListAfterOpenStateKnown();
                WIFIErrorMsg = code == -1004
                    ? ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse")
                    : ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
            }
        }

        /// <summary>
        /// Returns true and shows the error popup only for the module-not-existed code, so a caller
        /// can skip its generic error handling. Other codes return false and show nothing.
        /// </summary>
        private bool TryShowWifiSubBoardApplyFailed(int code)
        {
            if (!WifiSubBoardSupport.IsModuleNotExistedError(code))
            {
                return false;
            }

            BatchOperationResultManager.Instance.ShowPopup(
                UI.Common.View.BatchOperationResultBox.OperationStatus.Error,
                ResourceDictionaryManager.GetResource("Network_WifiSubBoardApplyFailed"),
                null,
                3);
            return true;
        }
        #endregion

        #region WIFI配置

        //WIFI开关
        public bool IsWifiOpen
        {
            // LoadWifiCore and the detection failure path set this from device state, and the
            // bound switch sets it too. UpdateWiFiList reads it to decide what counts as
            // connected.
            get { return _isWifiOpen; }
            set => SetProperty(ref _isWifiOpen, value, nameof(IsWifiOpen));
        }

        /// <summary>
        /// 已连接的wifi列表是否为空
        /// </summary>
        public bool IsWifiListConnectEmpty
        {
            // Computed by UpdateWiFiList after the filter is applied.
            get { return _iswifilistConnectempty; }
            set => SetProperty(ref _iswifilistConnectempty, value, nameof(IsWifiListConnectEmpty));
        }
        public ObservableCollection<WifiConfigInfo> WifiListConnect
        {
            get { return _wifiListConnect; }
            set => SetProperty(ref _wifiListConnect, value, nameof(WifiListConnect));
        }
        /// <summary>
        /// Replaced as a whole collection on every rebuild rather than changed in place.
        /// </summary>
        public ObservableCollection<WifiConfigInfo> WifiList
        {
            get { return _wifiList; }
            set => SetProperty(ref _wifiList, value, nameof(WifiList));
        }

        /// <summary>
        /// Static, so every instance's rebuild raises it, always with a null sender. The payload is
        /// the sorted, unfiltered list.
        /// </summary>
        public static event EventHandler<List<WifiConfigInfo>> WifiListChanged;

        public WifiConfigInfo WifiConfigInfo
        {
            get { return _wifiConfigInfo; }
            set
            {
                // Logs only when the selection actually changes.
                if (SetProperty(ref _wifiConfigInfo, value, nameof(WifiConfigInfo)))
                {
                    NLogHelper.LogDebug("当前选中wifi信息通知" + _wifiConfigInfo?.ToString());
                }
            }
        }

        /// <summary>
        /// wifi可见性
        /// </summary>
        public Visibility IsVisible
        {
            get { return _isVisible; }
            set => SetProperty(ref _isVisible, value, nameof(IsVisible));
        }

        /// <summary>
        /// 通讯通道
        /// </summary>
        public PostChannel TerminalPostChannel
        {
            get { return _terminalPostChannel; }
            set => SetProperty(ref _terminalPostChannel, value, nameof(TerminalPostChannel));
        }

        /// <summary>
        /// 连接按钮
        /// </summary>
        public Visibility ConnectVisibleValue
        {
            get { return _connectVisibleValue; }
            set => SetProperty(ref _connectVisibleValue, value, nameof(ConnectVisibleValue));
        }

        /// <summary>
        /// 断开连接按钮
        /// </summary>
        public Visibility DisConnectVisibleValue
        {
            get { return _disConnectVisibleValue; }
            set => SetProperty(ref _disConnectVisibleValue, value, nameof(DisConnectVisibleValue));
        }

        /// <summary>
        /// 忘记wifi密码按钮
        /// </summary>
        public Visibility ForgetPWVisibleValue
        {
            get { return _forgetPWVisibleValue; }
            set => SetProperty(ref _forgetPWVisibleValue, value, nameof(ForgetPWVisibleValue));
        }

        /// <summary>
        /// 设置wifi过滤
        /// </summary>
        public string WIFIFilter
        {
            get { return _wifiFilter; }
            set
            {
                // A changed filter triggers a fresh list fetch, and the filter is applied when
                // UpdateWiFiList rebuilds. Setting the same value fetches nothing. A failed fetch
                // leaves the previous lists, filtered by the old value.
                if (SetProperty(ref _wifiFilter, value, nameof(WIFIFilter)))
                {
                    NetWorkService.Instance.GetWifiList(result =>
                    {
                        if (result != null && result.IsSuccess)
                        {
                            UpdateWiFiList(result.Data.WifiList);
                            NLogHelper.LogDebug($"获取WIFI列表成功:{result.Data.WifiList.Count}");
                        }
                        else
                        {
                            NLogHelper.LogDebug("获取WIFI列表失败");
                        }
                    }, null);
                }
            }
        }

        /// <summary>
        /// wifi列表是否为空
        /// </summary>
        public bool IsWifiListEmpty
        {
            get { return _iswifilistempty; }
            set => SetProperty(ref _iswifilistempty, value, nameof(IsWifiListEmpty));
        }
        /// <summary>
        /// 设置wifi过滤
        /// </summary>
        public void SetWIFIFilter(string filter)
        {
            // Goes through the property so that a changed value triggers the refetch.
            WIFIFilter = filter;
        }
        #endregion WIFI配置     


        #region wifi配置获取

        #region wifi连接状态

        public bool IsWIFIBtnEnabled
        {
            get { return _isWIFIBtnEnabled; }
            set => SetProperty(ref _isWIFIBtnEnabled, value, nameof(IsWIFIBtnEnabled));
        }

        public bool IsWIFIBtnRotating
        {
            get { return _isWIFIBtnRotating; }
            set => SetProperty(ref _isWIFIBtnRotating, value, nameof(IsWIFIBtnRotating));
        }

        /// <summary>
        /// wifi正在加载
        /// </summary>
        public bool IsWIFILoading
        {
            get { return _isWIFILoading; }
            set => SetProperty(ref _isWIFILoading, value, nameof(IsWIFILoading));
        }

        /// <summary>
        /// wifi状态查询超时
        /// </summary>
        public bool IsWIFIError
        {
            get { return _isWIFIError; }
            set => SetProperty(ref _isWIFIError, value, nameof(IsWIFIError));
        }
        /// <summary>
        /// wifi状态查询失败
        /// </summary>
        public string WIFIErrorMsg
        {
            get { return _WIFIErrorMsg; }
            set => SetProperty(ref _WIFIErrorMsg, value, nameof(WIFIErrorMsg));
        }
        #endregion wifi连接状态
        /// <summary>
        /// 获取WIFI相关信息
        /// </summary>
        public void OnLoadWIFI()
        {
            // Without a device, no flag changes and nothing is requested.
            if (DeviceModel == null)
            {
                return;
            }

            IsWIFIError = false;
            IsWIFILoading = true;
            // LoadWifiCore runs only when detection finds or assumes the module. IsWIFILoading is
            // cleared in each detection or load outcome.
            BeginWifiModuleDetection(LoadWifiCore, isApFlow: false);
        }

        private void LoadWifiCore()
        {
            NetWorkService.Instance.GetWifiEnabled(result =>
            {
                IsWIFILoading = false;

                if (result != null && result.IsSuccess)
                {
                    IsWIFIError = false;
                    NLogHelper.LogDebug("获取WIFI状态成功");
                    // Only OpenState 1 counts as open; any other value is treated as closed.
                    IsWifiOpen = result.Data.OpenState == 1;
                    // The refresh must follow the IsWifiOpen assignment, because UpdateWiFiList
                    // judges connected entries by it.
                    RefreshWifiListAfterOpenStateKnown();
                    return;
                }

                IsWIFIError = true;
                NLogHelper.LogDebug("获取WIFI状态失败");
                IsWifiOpen = false;
                RefreshWifiListAfterOpenStateKnown();
                // Code -1004 selects the no-response text; a null result or any other code gives
                // the response-error text.
                if (result?.Code == -1004)
                {
                    WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                }
                else
                {
                    WIFIErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                }
            }, null
            );
        }

        /// <summary>
        /// 无论api查出wifi开关是开还是关都重新刷新wifi列表展示。一定要在IsWifiOpen赋值之后操作
        /// </summary>
        private void RefreshWifiListAfterOpenStateKnown()
        {
            // Fetches whatever the switch state; on failure the previous lists stay unchanged.
            NetWorkService.Instance.GetWifiList(wifiResult => {
                if (wifiResult != null && wifiResult.IsSuccess && wifiResult.Data != null)
                {
                    UpdateWiFiList(wifiResult.Data.WifiList);
                    NLogHelper.LogDebug("获取WIFI列表成功-刷新显示:" + wifiResult.Data.WifiList.Count);
                }
                else
                {
                    NLogHelper.LogDebug("获取WIFI列表失败");
                }
            }, null);
        }
        /// <summary>
        /// 更新wifi列表
        /// </summary>
        /// <param name="wifiListInfo"></param>
        private void UpdateWiFiList(List<WifiDescription> wifiListInfo)
        {
            // The rebuild is posted to the UI dispatcher because bound collections and flags are
            // replaced. It runs after this method has returned.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                ObservableCollection<WifiConfigInfo> tempWifiListAll = new ObservableCollection<WifiConfigInfo>();
                ObservableCollection<WifiConfigInfo> tempWifiListConnected = new ObservableCollection<WifiConfigInfo>();
                List<WifiConfigInfo> wifiTempListByMac = new List<WifiConfigInfo>();
                // ===== 在处理前重置连接标志【重要】=====
                IsWifiConnected = false;
                // Connected entries come first, then stronger Level, then SSID ignoring case. For
                // example, B(level 4), A(connected, level 2) and c(level 4) come out as A, B, c.
                foreach (var item in wifiListInfo.OrderByDescending(x => x.State == AccessPointState.aps_Connected)
                                                    .ThenByDescending(x => x.Level)
                                                    .ThenBy(x => x.SSID, StringComparer.OrdinalIgnoreCase))

                {
                    WifiConfigInfo wifiConfigInfo = new WifiConfigInfo(
                                                                        wifiName: item.SSID,
                                                                        wifiMac: item.Mac,
                                                                        wifiLevel: item.Level,
                                                                        wifiSecurity: item.Security,
                                                                        state: item.State
                                                                        );
                    wifiTempListByMac.Add(wifiConfigInfo);

                    // Connected entries count only while IsWifiOpen is true. With the switch off,
                    // the connected list stays empty and IsWifiConnected stays false.
                    if (wifiConfigInfo.State == AccessPointState.aps_Connected && IsWifiOpen)
                    {
                        // 当有WIFI处于连接状态时设置标志
                        IsWifiConnected = true;
                        NLogHelper.LogDebug("WIFI:" + item.SSID + ";WIFI状态:" + item.State);
                        tempWifiListConnected.Add(wifiConfigInfo);
                    }
                    if (wifiConfigInfo.State == AccessPointState.aps_Connecting)
                    {
                        NLogHelper.LogDebug("WIFI:" + item.SSID + ";WIFI状态:" + item.State);
                    }
                    tempWifiListAll.Add(wifiConfigInfo);
                }

                // Subscribers receive the full sorted list before any filtering.
                WifiListChanged?.Invoke(null, wifiTempListByMac);
                //已连接的列表
                if (tempWifiListConnected.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiListConnect = tempWifiListConnected;
                    }
                    else
                    {
                        // The filter is a case-insensitive substring match on Name. For example,
                        // "Off" keeps "office-5G".
                        WifiListConnect = new ObservableCollection<WifiConfigInfo>(tempWifiListConnected.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiListConnect = tempWifiListConnected;
                }
                // Evaluated after filtering, so a filter that hides the connected network reports
                // the connected list as empty.
                IsWifiListConnectEmpty = WifiListConnect == null || WifiListConnect.Count <= 0;
                NLogHelper.LogDebug("WIFI已连接是否为空>>>:" + IsWifiListConnectEmpty) ;
                //全部的WIFI列表
                if (tempWifiListAll.Count > 0)
                {
                    if (string.IsNullOrEmpty(WIFIFilter))
                    {
                        WifiList = tempWifiListAll;
                    }
                    else
                    {
                        WifiList = new ObservableCollection<WifiConfigInfo>(tempWifiListAll.Where(x => x.Name.ToLower().Contains(WIFIFilter.ToLower())));
                    }
                }
                else
                {
                    WifiList = tempWifiListAll;
                }
                // Same rule for the full list: a filter with no matches sets IsWifiListEmpty even
                // though access points exist.
                IsWifiListEmpty = WifiList == null || WifiList.Count <= 0;
            });
        }

        /// <summary>
        /// 加载wifi配置
        /// </summary>
        public ICommand LoadWIFI
        {
            get
            {
                // A new command is created on each read, and it can always execute.
                return new DelegateCommand<object>(OnLoadWIFI, arg => true);
            }
        }

        public void OnLoadWIFI(object obj)
        {
            // Forwards the command call to the parameterless load.
            OnLoadWIFI();
        }
        #endregion wifi配置获取
        #region wifi配置设置

        /// <summary>
        /// 应用wifi配置
        /// </summary>
        public ICommand ApplyWIFI
        {
            get
            {
                // A new command is created on each read, and it can always execute.
                return new DelegateCommand<object>(OnApplyWIFI, arg => true);
            }
        }
        /// <summary>
        /// Does nothing without a device. Being async void, it returns to the command at the first
        /// await.
        /// </summary>
        public async void OnApplyWIFI(object obj)
        {
            if (DeviceModel != null)
            {
                // 如果当前有WIFI连接，显示确认对话框
                if (IsSpecificConnection(2))
                {
                    // SetWifiEnabled runs only on confirmation. Cancel inverts IsWifiOpen rather
                    // than restoring a saved value, so it relies on the bound switch having
                    // flipped the value once before this command ran.
                    ShowDialogWindow(DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), async () =>
                    {
                        // 用户确认后执行WiFi开关操作
                        await SetWifiEnabled();
                    },
                    // 用户取消时回滚UI状态
                    () =>
                    {
                        NLogHelper.LogDebug("用户取消更改Wi-Fi开关");
                        IsWifiOpen = !IsWifiOpen; // 回滚开关状态
                    });
                    
                }
                else
                {
                    // 没有wifi连上时直接执行
                    await SetWifiEnabled();
                }
            }
        }
        #endregion wifi配置设置
    }
}
