/*
 * Reads and writes a selected device's wired Ethernet settings and loads its wireless AP settings,
 * binding both to view-model properties. For Ethernet, LoadOnLineInfo fetches the configuration
 * through NetWorkService, keeps only valid IPv4 text and binds it. OnDHCPSet checks and packs the
 * edited fields, asking for confirmation first in one connection case, and SetEthernetInfo sends
 * them. The paired "Back" properties, such as EthernetConfigBack, hold the last values read from
 * or accepted by the device. For the AP, onLoadAPInfo leads to LoadApInfoCore, which starts four
 * status requests tracked by _loadingCount and, on devices that support it, a channel-list
 * request. The _deferredApChannel fields hold that list until the AP info has also arrived, and
 * only then is the channel applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Bll;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.ViewModel.Home;
using System.Windows.Controls;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM: AbsSettingControlViewModel
    {
        #region  有线

        /// <summary>
        /// 获取Api设备信息
        /// </summary>
        private void LoadOnLineInfo()
        {
            // Without a selected device nothing is requested and the loading and error flags keep
            // their previous values.
            if (DeviceModel == null) return;
    
            // The error state is cleared and the loading indicator raised before the request, so a
            // failure from an earlier attempt is not shown while the new one runs.
            IsOnLineError = false;
            OnLineErrorMsg = "";
            IsOnLineLoading = true;
            // The callback starts a worker task that binds the result on the UI thread with a
            // blocking Invoke, so the flag changes at the end of the task run only after the
            // binding block has finished.
            NetWorkService.Instance.GetEthernetInfo((result) =>
            {
                Task.Factory.StartNew(() =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        NLogHelper.LogDebug("网络参数回读成功,tips:");
                        if (result != null && result.IsSuccess)
                        {
                            // Only the first adapter entry is used; with an empty list nothing is
                            // bound and no error is shown, but the loading flags are still cleared
                            // afterwards.
                            var config = result.Data.EthernetList.FirstOrDefault();
                            if (config != null)
                            {
                                NLogHelper.LogDebug("网络参数回读成功，绑定界面控件");
                                // Assigning a different value first means each later assignment
                                // changes the property even when the device returns the same
                                // address as the one already shown.
                                Ip = SubnetMask = Gateway = Dns = DnsT = "0.0.0.0";
                                // EthernetConfig and EthernetConfigBack point at the same object,
                                // so the cleaned values written back into config are seen through
                                // both.
                                EthernetConfig = EthernetConfigBack = config;
                                // 统一进行基础 IPv4 校验，无效或空地址替换为空字符串
                                var ipStr = ValidateIPv4OrEmpty(config.IpAddress, "first.IpAddress");
                                var maskStr = ValidateIPv4OrEmpty(config.SubnetMask, "first.SubnetMask");
                                var gatewayStr = ValidateIPv4OrEmpty(config.DefaultGateway, "first.DefaultGateway");

                                // 将校验后的字符串回写到 config
                                config.IpAddress = ipStr;
                                config.SubnetMask = maskStr;
                                config.DefaultGateway = gatewayStr;

                                /* * * * * * * * IPv4网络基础配置 * * * * * * * */
                                Ip = lastIP = ipStr;
                                SubnetMask = maskStr;
                                Gateway = gatewayStr;
                                // DNS 地址对象列表存获取的dns存入Dns 和DnsT 用于展示：[dns，备用的dns]
                                Dns = ValidateIPv4OrEmpty(config.Dns.FirstOrDefault() ?? "", "first.Dns");
                                // With a single DNS entry, FirstOrDefault and LastOrDefault return
                                // the same address, so Dns and DnsT show it twice; with an empty
                                // array both become "".
                                DnsT = ValidateIPv4OrEmpty(config.Dns.LastOrDefault() ?? "", "first.DnsT");

                                // DHCP状态判断【0-使用DHCP自动获取，1(固定地址)】
                                DHCPSelect = config.DHCPEnabled ? DHCPList.First() : DHCPList.Last();
                                // Address editing is enabled only for an entry with a non-zero
                                // Mvalue, which in the list GetDHCPList builds is the
                                // static-address entry.
                                IsIPEnabled = DHCPSelect.Mvalue != 0;
                                // Returning here skips the error branch; the loading and button
                                // flags after the Invoke are still set.
                                return;
                            }
                        }
                        else
                        {
                            // Reached for a null result or one whose IsSuccess is false, but not
                            // for a successful reply with an empty adapter list.
                            IsOnLineError = true;
                            NLogHelper.LogDebug("获取有线失败");
                            // 有线连接：获取网络参数返回超时不显示提示，其他错误显示返回失败
                            if (result?.Code == -1004)
                            {
                                // A Code of -1004 selects the no-response text; any other failure,
                                // including a null result, shows the response-error text.
                                OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetNoResponse");
                            }
                            else
                            {
                                OnLineErrorMsg = ResourceDictionaryManager.GetResource("ScreenCtl_GetResponseError");
                            }
                        }
                    });
                    // These two assignments run on the worker thread after the UI-thread block
                    // returns, on success and on failure alike.
                    IsOnLineLoading = false;
                    IsOnLineBtnEnabled = false;// 回读阶段粗输入框内的内容为脏数据，不可点击。待粗输入框聚焦后才可点击
                });
            });
        }

        /// <summary>
        /// 统一校验 IPv4 字符串，校验失败或为空时返回空字符串
        /// - 使用 <see cref="IPAddress.TryParse(string,out IPAddress)"/> 做校验
        /// - 同时保证 AddressFamily == InterNetwork，拦截 IPv6
        /// </summary>
        /// <param name="value">期望的 IPv4 文本</param>
        /// <param name="fieldName">字段名称，仅用于日志打印</param>
        private static string ValidateIPv4OrEmpty(string value, string fieldName)
        {
            // Null, empty and whitespace-only input all give "" and a warning, so callers never
            // receive null.
            if (string.IsNullOrWhiteSpace(value))
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 为空或空白");
                return "";
            }

            // The trimmed input is returned as typed, not the parsed address's formatted text, so
            // a short form accepted by IPAddress.TryParse keeps its short spelling.
            var normalized = value.Trim();
            // TryParse also accepts IPv6 text, so the address-family check is what limits the
            // result to IPv4.
            if (!IPAddress.TryParse(normalized, out var ipAddress)
                || ipAddress.AddressFamily != AddressFamily.InterNetwork)
            {
                NLogHelper.LogWarn($"IPv4 格式校验失败：{fieldName} 非 IPv4，value={value}");
                return "";
            }

            return normalized;
        }

        /// <summary>
        /// DHCP改变事件
        /// </summary>
        public ICommand DHCPSet
        {
            get
            {
                // Each read of the property creates a new command, and it can always execute.
                return new DelegateCommand<object>(OnDHCPSet, (object arg) => true);
            }
        }

        public void OnDHCPSet(object obj)
        {
            // IP, mask and gateway are checked only when the selected entry's Mvalue is non-zero;
            // with Mvalue 0 (DHCP) they are sent unchecked.
            if (DHCPSelect.Mvalue != 0)
            {
                // Checks run in the order IP, mask, gateway; the first invalid field shows an
                // error popup naming it and nothing is sent.
                if (!ValidHelper.IsValidIPParam(this.Ip))
                {
                    NLogHelper.LogDebug("IP参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.error,string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_IP")));
                    return;
                }
                if (!ValidHelper.IsValidIPParam(this.SubnetMask))
                {
                    NLogHelper.LogDebug("子网掩码参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.error, string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Mask")));
                    return;
                }
                if (!ValidHelper.IsValidIPParam(this.Gateway))
                {
                    NLogHelper.LogDebug("网关参数不合法");
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.error, string.Format(ResourceDictionaryManager.GetResource("ParameterError"), ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_Gateway")));
                    return;
                }
            }

            // DNS 可以根据需要删除，如果用户没有输入完整的 IP 地址，则自动填充缺失的部分。
            // 输入情况如：.. → 0.0.0.0
            string dns1 = StringHelper.FixIPAddressEmptySegments(this.Dns);
            // Both DNS fields are filled in this way before sending, whatever the DHCP mode.
            string dns2 = StringHelper.FixIPAddressEmptySegments(this.DnsT);
            // DHCPEnabled is true exactly when Mvalue is 0, the reverse of how LoadOnLineInfo maps
            // DHCPEnabled to the first or last list entry.
            var config = new List<EthernetConfiguration>() { new EthernetConfiguration() { DHCPEnabled = DHCPSelect.Mvalue == 0, SubnetMask = SubnetMask, IpAddress = Ip, DefaultGateway = Gateway, Dns = new string[] { dns1, dns2 } } };
            var ethernetCfg = new EthernetListData(config);
            if (DeviceModel != null)
            {
                // When IsSpecificConnection(0) is true, the settings are sent only after the
                // warning dialog is confirmed; cancelling logs and sends nothing.
                if (IsSpecificConnection(0))
                {
                    ShowDialogWindow(Common.Enum.DialogType.Warning, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"), ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"),
                    () =>
                    {
                        SetEthernetInfo(ethernetCfg);
                    }, () =>
                    {
                        NLogHelper.LogDebug("用户取消有线");
                    });
                    return;
                }
                SetEthernetInfo(ethernetCfg);
                return;
            }
            // Without a device the change is dropped with only a log entry and no popup.
            NLogHelper.LogDebug("未选中设备，无法设置网络参数");

        }

        private void SetEthernetInfo(EthernetListData ethernetCfg)
        {
            // The spinner shows and the save button is disabled until the device replies, which
            // blocks repeated submissions.
            IsOnLineBtnRotating = true;
            IsOnLineBtnEnabled = false;

            NetWorkService.Instance.SetEthernetInfo(ethernetCfg, (result) =>
            {
                // InvokeAsync queues the result handling on the UI thread without blocking the
                // thread that delivered the callback.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsOnLineBtnRotating = false;
                    bool isSuccess = result != null && result.IsSuccess;
                    // The tracked device is null when DeviceModel is not a TreeDeviceItemModel.
                    DeviceModel deviceModel = (DeviceModel as TreeDeviceItemModel)?.DeviceModel;
                    // Every attempt is tracked, successful or not, with the device's original
                    // message or an empty string.
                    Brireria.UI.MonitorControl.Helper.MonitorControlTrackingUtil.TrackDeviceAction(
                        TerminalControlOperationType.SET_NET_WORK,
                        deviceModel,
                        isSuccess,
                        "",
                        result?.OriginalMessage ?? string.Empty);
                    if (isSuccess)
                    {
                        NLogHelper.LogDebug("设置有线成功");
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.success, ResourceDictionaryManager.GetResource("Control_NetWire") + ResourceDictionaryManager.GetResource("Debug_SetSuccessTip"));
                        // On success the sent configuration becomes the new baseline in
                        // EthernetConfigBack, and the save button stays disabled until another
                        // edit.
                        EthernetConfigBack = ethernetCfg.EthernetList.First();
                    }
                    else
                    {
                        // Only a failure re-enables the button so the same values can be retried.
                        IsOnLineBtnEnabled = true;
                        NLogHelper.LogDebug("设置有线失败");
                        // 有线连接：设置网络参数超时显示超时提示，其他错误显示返回失败
                        if (result?.Code == -1004)
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.error, ResourceDictionaryManager.GetResource("Control_NetWire") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                        }
                        else
                        {
                            BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.error, ResourceDictionaryManager.GetResource("Control_NetWire") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                        }
                    }
                });
            });

        }

        /// <summary>
        /// IP改变事件
        /// </summary>
        public ICommand IPChangedCommand
        {
            get
            {
                return new DelegateCommand<object>(OnIPChanged, (object arg) => true);
            }
        }
        // 控件值改变时，根据是否可用使用新值改变确定按钮状态
        private void OnIPChanged(object obj)
        {
            // Any edit enables the save button, whether or not the new text is a valid address.
            IsOnLineBtnEnabled = true;

            string s = obj.ToString();
            NLogHelper.LogDebug("新的IP地址是: " + s);
        }

        public ICommand MouseEnterCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>(OnMouseEnter, (ScrollViewer arg) => true);
            }
        }

        public ICommand MouseLeaveCommand
        {
            get
            {
                return new DelegateCommand<ScrollViewer>(OnMouseLeave, (ScrollViewer arg) => true);
            }
        }

        /// <summary>
        /// Both mouse handlers are empty, so MouseEnterCommand and MouseLeaveCommand have no
        /// effect.
        /// </summary>
        private void OnMouseEnter(ScrollViewer scrollViewer)
        {
        }
        private void OnMouseLeave(ScrollViewer scrollViewer)
        {
        }
        public ObservableCollection<MemberValue> GetDHCPList()
        {
            // Order matters: Mvalue 0 (dynamic) comes first and 1 (static) last, matching the
            // First/Last choice in LoadOnLineInfo and the Mvalue checks in OnDHCPSet.
            ObservableCollection<MemberValue> obc = new ObservableCollection<MemberValue>()
            {
                new MemberValue() {Member=ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPdynamicsIP"),  Mvalue=0},
                new MemberValue() {Member=ResourceDictionaryManager.GetResource("ScreenCtl_NetConfig_DHCPstaticIP"), Mvalue=1},
            };
            return obc;

        }
        #endregion

        #region  无线AP

        /// <summary>
        /// 密码框是否显示
        /// </summary>
        public bool PWDVisable
        {
            get { return _pwdVisable; }
            set { SetProperty(ref _pwdVisable, value); }
        }

        /// <summary>
        /// 文本类型 WiFi名称
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                // The limit is measured in UTF-8 bytes of the trimmed text, but the untrimmed
                // value is stored; for example ten three-byte characters (30 bytes) are accepted
                // and eleven (33) are silently rejected, keeping the old name.
                if (Encoding.UTF8.GetBytes(value.Trim()).Length > 32)
                {
                    return; 
                }
                SetProperty(ref _name, value);
            }
        }

        public string NameBack
        {
            get { return _nameBack; }
            set { SetProperty(ref _nameBack, value); }
        }

        /// <summary>
        /// 文本类型 WiFi密码
        /// </summary>
        public string PassWord
        {
            get { return _passWord; }
            set
            {
                //限制输入ASCII 0x20 ~ 0x7E之间的字符
                if (RegexHelper.IsTryMatch(value, @"[^\u0020-\u007E]")) return;
                // A value containing any character outside the printable ASCII range is rejected
                // as a whole, and the previous password stays.
                SetProperty(ref _passWord, value);
            }
        }

        public string PassWordBack
        {
            get { return _passWordBack; }
            set { SetProperty(ref _passWordBack, value); }
        }
        /// <summary>
        /// 布尔类型 开关
        /// </summary>
        public bool IsAPOpen
        {
            get { return _isAPOpen; }
            set { SetProperty(ref _isAPOpen, value); }
        }

        public bool IsAPOpenBack
        {
            get { return _isAPOpenBack; }
            set { SetProperty(ref _isAPOpenBack, value); }
        }

        public bool IsApWallOpen
        {
            get { return _isApWallOpen; }
            set { SetProperty(ref _isApWallOpen, value); }
        }

        public bool IsApWallOpenBack
        {
            get { return _isApWallOpenBack; }
            set { SetProperty(ref _isApWallOpenBack, value); }
        }
        /// <summary>
        /// 下来列表 信道
        /// </summary>
        public ObservableCollection<MemberValue> ChannelList
        {
            get { return _channelList; }
            set
            {
                // Only when the list actually changes are Channel and ChannelBack reset to its
                // first entry, which is the automatic entry in lists built by
                // BuildApChannelMemberValues.
                if (SetProperty(ref _channelList, value))
                {
                    //更新Channel和ChannelBack,默认为选择列表的第一项
                    Channel = ChannelBack = _channelList.First();
                }
            }
        }

        /// <summary>
        /// 信道
        /// </summary>
        public MemberValue Channel
        {
            get { return _channel; }
            set
            {
                // _channelMValueRecord keeps the last non-null Mvalue, so clearing Channel to null
                // does not erase the recorded channel number.
                if (value != null)
                {
                    _channelMValueRecord = value.Mvalue;
                }
                SetProperty(ref _channel, value);
            }
        }

        public MemberValue ChannelBack
        {
            get { return _channelBack; }
            set { SetProperty(ref _channelBack, value); }
        }
        /// <summary>
        /// 布尔类型 是否显示信道
        /// </summary>
        public bool IsChannelDisplay
        {
            get { return _isChannelDisplay; }
            set { SetProperty(ref _isChannelDisplay, value); }
        }
        /// <summary>
        /// 布尔类型 是否支持功率模式配置
        /// </summary>
        public bool IsApPowerDisplay
        {
            get { return _IsApPowerDisplay; }
            set { SetProperty(ref _IsApPowerDisplay, value); }
        }
        /// <summary>
        /// 下来列表 功率模式
        /// </summary>
        public ObservableCollection<MemberValue> ApPowerModeList
        {
            get { return _apPowerModeList; }
            set { SetProperty(ref _apPowerModeList, value); }
        }

        /// <summary>
        /// 功率模式
        /// </summary>
        public MemberValue ApPowerMode
        {
            get { return _apPowerMode; }
            set
            {
                SetProperty(ref _apPowerMode, value);
            }
        }

        public MemberValue ApPowerModeBack
        {
            get { return _apPowerModeBack; }
            set { SetProperty(ref _apPowerModeBack, value); }
        }

        /// <summary>
        /// AP模式是否可以点击 保存按钮
        /// </summary>
        public bool IsAPBtnEnabled
        {
            get { return _isAPBtnEnabled; }
            set { SetProperty(ref _isAPBtnEnabled, value); }
        }

        /// <summary>
        /// AP模式是否正在旋转 保存按钮Loading
        /// </summary>
        public bool IsAPBtnRotating
        {
            get { return _isAPBtnRotating; }
            set { SetProperty(ref _isAPBtnRotating, value); }
        }

        /// <summary>
        /// 获取Api模式下拉列表Loading开关
        /// </summary>
        public bool IsAPLoading
        {
            get { return _isAPLoading; }
            set { SetProperty(ref _isAPLoading, value); }
        }

        /// <summary>
        /// 获取AP模式是否异常开关
        /// </summary>
        public bool IsAPError
        {
            get { return _isAPError; }
            set { SetProperty(ref _isAPError, value); }
        }

        /// <summary>
        /// 获取AP模式是否异常原因
        /// </summary>
        public string APErrorMsg
        {
            get { return _APErrorMsg; }
            set { SetProperty(ref _APErrorMsg, value); }
        }

        /// <summary>
        /// 加载无线AP信息
        /// </summary>
        public void onLoadAPInfo()
        {
            // The password is hidden on every load, even when no device is selected.
            PWDVisable = false;
            if (DeviceModel == null)
            {
                return;
            }
            // Only the error flag is cleared here; APErrorMsg keeps its previous text until it is
            // set again.
            IsAPError = false;
            IsAPLoading = true;
            // 兜底：再次加载前先探测WiFi模块存在性
            BeginWifiModuleDetection(LoadApInfoCore, true);
            
        }
        private void ResetDeferredApChannelBinding()
        {
            // All deferred state is cleared so that a channel list or AP reply from an earlier
            // load cannot be combined with the new one.
            _deferredApChannelList = null;
            _deferredApChannelId = null;
            _deferredApChannelApInfoReceived = false;
            _deferredApChannelApInfoSuccess = false;
            _useDeferredApChannelBinding = false;
        }

        private ObservableCollection<MemberValue> BuildApChannelMemberValues(ChannelList channelListData)
        {
            // The automatic entry always comes first, and device channels equal to AutoChannel are
            // skipped so it is not listed twice; for example AutoChannel 0 with channels 0, 1, 6,
            // 11 gives Auto, 1, 6, 11.
            ObservableCollection<MemberValue> column = new ObservableCollection<MemberValue>();
            column.Add(new MemberValue()
            {
                Member = ResourceDictionaryManager.GetResource("ScreenCtl_APauto"),
                Svalue = channelListData.AutoChannel.ToString(),
                Mvalue = channelListData.AutoChannel
            });
            if (channelListData.Result != null)
            {
                foreach (var item in channelListData.Result)
                {
                    if (item.ApChannel != channelListData.AutoChannel)
                    {
                        column.Add(new MemberValue()
                        {
                            Member = item.ApChannel.ToString(),
                            Svalue = item.ApChannel.ToString(),
                            Mvalue = item.ApChannel
                        });
                    }
                }
            }
            return column;
        }

        private void OnDeferredApChannelListResult(brireria.Core.Device.Model.Protocol.ResultData<ChannelList> result)
        {
            // Failure or missing data falls back to GetChannelList, so a list is always stored for
            // the pending apply step.
            if (result != null && result.IsSuccess && result.Data != null)
            {
                NLogHelper.LogDebug("获取信道列表成功");
                _deferredApChannelList = BuildApChannelMemberValues(result.Data);
            }
            else
            {
                NLogHelper.LogDebug("获取信道列表失败或配置为空，使用默认信道列表");
                _deferredApChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            }
            // Applies at once if the AP info has already arrived; otherwise the list waits until
            // the flag marking the AP info as received is set and this method runs again.
            TryApplyDeferredApChannel();
        }

        private void TryApplyDeferredApChannel()
        {
            // Nothing happens unless deferred mode is on, a list is stored and the AP info has
            // been received, so whichever of the two arrives second triggers the apply.
            if (!_useDeferredApChannelBinding || _deferredApChannelList == null || !_deferredApChannelApInfoReceived)
            {
                return;
            }
            // The ChannelList setter first selects the first entry; that default remains when the
            // AP info failed or carried no channel.
            ChannelList = _deferredApChannelList;
            if (_deferredApChannelApInfoSuccess && _deferredApChannelId.HasValue)
            {
                // Example: a stored channel id of 6 selects the entry whose Mvalue is 6; if 6 is
                // not in the list, the first (automatic) entry is selected.
                var selectedItem = ChannelList.FirstOrDefault(x => x.Mvalue == _deferredApChannelId.Value)
                    ?? ChannelList.FirstOrDefault();
                ChannelBack = Channel = selectedItem;
            }
            // The pending data is cleared so a later call does nothing until both parts arrive
            // again, while _useDeferredApChannelBinding stays as set for this load.
            _deferredApChannelList = null;
            _deferredApChannelId = null;
            _deferredApChannelApInfoReceived = false;
            _deferredApChannelApInfoSuccess = false;
        }

        private void LoadApInfoCore()
        {
            if (DeviceModel == null)
            {
                return;
            }

            // The counter is reset before any request starts, so callbacks still pending from an
            // earlier load only lower it further.
            _loadingCount = 0; // 重置加载计数
            ResetDeferredApChannelBinding();
            // Deferred channel binding is used only when the device has an SFConfig and its
            // network settings report channel-list support.
            _useDeferredApChannelBinding =
                (DeviceModel as TreeDeviceItemModel).DeviceModel.SFConfig != null &&
                (DeviceModel as TreeDeviceItemModel).DeviceModel.SFConfig.ConfigInfo.Network.IsSupportChannelList;
            //如果是新设备， 支持信道列表，则需要先获取下来列表信息
            if (_useDeferredApChannelBinding)
            {
                NetWorkService.Instance.GetChannelList(OnDeferredApChannelListResult);
            }
            else
            {
                // Without deferred binding the list is built at once, and the ChannelList setter
                // selects its first entry.
                ChannelList = new ObservableCollection<MemberValue>(GetChannelList());
            }

            // Power-mode support is read from NetWorkService.Instance.DeviceModel rather than this
            // view model's DeviceModel, and a missing config counts as unsupported.
            bool? b0 = NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.ApPower;
            IsApPowerDisplay = b0 ?? false;
            // Four requests are counted: account, AP status, AP wall status and power info; the
            // channel-list request is not counted, so loading can end before the channel list
            // arrives.
            IncrementLoadingCount();
            NetWorkService.Instance.GetWifiApAccount(OnGetApInfoResult);
            // 获取当前模式
            IncrementLoadingCount();
            NetWorkService.Instance.GetApStatu(OnGetApStatuResult);

            IncrementLoadingCount();
            NetWorkService.Instance.GetApWallStatu(OnGetApWallStatuResult);

            IncrementLoadingCount();
            NetWorkService.Instance.GetApPowerInfo(OnGetApPowerInfoResult);
            //设置按钮不可点击状态，等待获取当前的配置信息，且当前AP设置框显示完整
            IsAPBtnEnabled = false;
        }

        /// <summary>
        /// 增加加载计数
        /// </summary>
        private void IncrementLoadingCount()
        {
            _loadingCount++;
        }

        /// <summary>
        /// 减少加载计数并在所有请求完成时关闭Loading
        /// </summary>
        private void DecrementLoadingCount()
        {
            _loadingCount--;
            // Using <= 0 instead of == 0 still clears loading if the count goes below zero; with
            // four counted requests, the fourth callback takes it from 1 to 0.
            if (_loadingCount <= 0)
            {
                IsAPLoading = false;
                IsAPBtnEnabled = false; //当参数回读完成的时候禁止按钮点击，等待用户输入信道以后才可点击
            }
        }

        #endregion
    }
}
