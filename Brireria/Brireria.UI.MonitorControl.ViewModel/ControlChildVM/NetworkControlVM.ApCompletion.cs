/*
 * Holds the AP, Wi-Fi, GPS and network-detection state of the network control view model, and
 * finishes an AP settings submission. OnSetApCompleted does its work inside UpdateApUi. It stops
 * the spinner and refreshes the apply state for any target. It reports only when the target is
 * still the selected device: a popup on success, and otherwise a sub-board error or a message
 * chosen by result code.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.Properties;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        #region 字段（与 NetWorkPageVM 的同名字段相同）
        private string _APErrorMsg;
        private string _DetectionErrorMsg;
        private string _WIFIErrorMsg;
        private bool _IsApPowerDisplay = false;
        private WifiApDescription _apInfo;
        private string _suffix;
        private bool _pwdVisable = false;
        private string _name;
        /// <summary>
        /// The *Back fields hold the last values taken as applied; OnSetApCompleted copies the
        /// edited values into them after a successful submit to the current device.
        /// </summary>
        private string _nameBack;
        private string _passWord;
        private string _passWordBack;
        private bool _isSettingPassword = false;
        private MemberValue _apPowerMode;
        private MemberValue _apPowerModeBack;
        private ObservableCollection<MemberValue> _apPowerModeList;
        private MemberValue _channel;
        private MemberValue _channelBack;
        private ObservableCollection<MemberValue> _channelList;
        private int _channelMValueRecord = 0;
        private ObservableCollection<MemberValue> _deferredApChannelList;
        private int? _deferredApChannelId;
        private bool _deferredApChannelApInfoReceived;
        private bool _deferredApChannelApInfoSuccess;
        private bool _useDeferredApChannelBinding;
        private int _loadingCount = 0;
        private bool _isAPOpen = true;
        private bool _isAPOpenBack = true;
        private bool _isApWallOpen;
        private bool _isApWallOpenBack;
        private bool _isChannelDisplay;
        private bool _isAPBtnEnabled = true;
        private bool _isAPBtnRotating = false;
        private bool _isAPLoading = false;
        private bool _isAPError = false;
        private bool _isGPSExsit;
        private bool _isGPSReading;
        private WSGpsInfo _wsGpsModel;
        private bool _isShow4G;
        private bool _isWifiModuleNotInstalled;
        private bool _isWifiOpen;
        private bool _iswifilistConnectempty = true;
        private bool _iswifilistempty = true;
        private ObservableCollection<WifiConfigInfo> _wifiListConnect;
        private ObservableCollection<WifiConfigInfo> _wifiList;
        private WifiConfigInfo _wifiConfigInfo = new WifiConfigInfo();
        private string selectedWifi;
        private string _wifiFilter;
        private Visibility _isVisible;
        private PostChannel _terminalPostChannel;
        private Visibility _connectVisibleValue;
        private Visibility _disConnectVisibleValue;
        private Visibility _forgetPWVisibleValue;
        private bool _isWIFIBtnEnabled;
        private bool _isWIFIBtnRotating = false;
        private bool _isWIFILoading = false;
        private bool _isWIFIError = false;
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoList = new ObservableCollection<NetworkDetectInfo>();
        private ObservableCollection<NetworkDetectInfo> _networkDetectInfoListBack = new ObservableCollection<NetworkDetectInfo>();
        private NetworkDetectInfo _selectedNDInfo;
        private int _newRowIndex;
        private bool _isNDAddEnable = true;
        private bool _isDetectionBtnEnabled;
        private bool _isDetectionBtnRotating = false;
        private bool _isDetectionLoading = false;
        private bool _isDetectionError = false;
        #endregion

        /// <summary>
        /// AP 提交结束（同 NetWorkPageVM 的 OnDone）：解除转圈；设备未变且成功时记下已下发的账号与功率并提示，
        /// 失败时按错误码提示。setAccount、setPower 为本次下发了账号、功率。
        /// </summary>
        private void OnSetApCompleted(ResultData<object> result, TreeItemModel target, bool setAccount, bool setPower)
        {
            UpdateApUi(() =>
            {
                // Reference check: if the selection moved to another device while the request ran,
                // the result must not overwrite the new device's values or show messages for it.
                bool isCurrent = ReferenceEquals(target, DeviceModel);
                // A null result counts as a failure.
                bool isSuccess = result != null && result.IsSuccess;
                if (isCurrent && isSuccess)
                {
                    // The account flag covers name, password and channel together; the power mode
                    // is recorded only when it was sent.
                    if (setAccount)
                    {
                        NameBack = Name;
                        PassWordBack = PassWord;
                        ChannelBack = Channel;
                    }

                    if (setPower)
                    {
                        ApPowerModeBack = ApPowerMode;
                    }
                }

                // The spinner stop and the apply-state refresh run even for a stale target, so the
                // buttons recover after a device switch.
                IsAPBtnRotating = false;
                RefreshApApplyState();
                if (!isCurrent)
                {
                    return;
                }

                if (isSuccess)
                {
                    NLogHelper.LogDebug("设置AP信息成功");
                    Interaction.ShowPopupWindow(Resources.ControlCompletedNotification, false);
                    return;
                }

                NLogHelper.LogDebug("设置AP信息失败");
                // Wi-Fi sub-board failures get their own message and skip the generic popup; a
                // null result is checked as code 0.
                if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                {
                    return;
                }

                // Known codes map to specific texts: -1004 to the timeout key, 3 to the
                // name-length key, 72 to the symbols-only key. Any other code, and a null result,
                // falls to the generic error text.
                var resourceKey = result?.Code switch
                {
                    -1004 => "ScreenCtl_SetErrorTimeout",
                    3 => "ApNameLengthExceedsLimit",
                    72 => "PureSymbolsNotAllowed",
                    _ => "ScreenCtl_SetReturnErrorCode"
                };
                BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed, ResourceDictionaryManager.GetResource(resourceKey), null, 3);
            });
        }
    }
}
