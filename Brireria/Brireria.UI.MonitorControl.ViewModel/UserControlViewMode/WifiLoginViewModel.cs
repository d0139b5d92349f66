/*
 * Connects the current device to one network. Connect sends the name, password, hidden flag and
 * security through NetWorkService, raises RequestClose on success and sets IsFailed on failure.
 * Separately, a device_net subscription, keyed by serial number and this class's tag, re-reads the
 * device's network list on each push and raises RequestClose once a network with this name shows
 * as connected. Either path can therefore close the dialog.
 */
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device;
using brireria.Core.Device.Control.NetWork;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 连接一个 WiFi（输入密码）。连接请求经 NetWorkService 发往当前设备；订阅设备的网络推送后，
    /// 该 WiFi 已连上时关闭窗口。
    /// </summary>
    public class WifiLoginViewModel : ViewModelBase
    {
        /// <summary>
        /// The same tag is passed to both the register and the unregister call, so they refer to
        /// the same handler.
        /// </summary>
        private const string WsHandlerTag = nameof(WifiLoginViewModel);

        private string _ssid;
        private string _security = string.Empty;
        private string _password = string.Empty;
        private bool _isConnecting;
        private bool _isFailed;
        /// <summary>
        /// Serial number of the current subscription, or null when there is none; unregister uses
        /// it to find the subscription.
        /// </summary>
        private string _subscribedSn;

        public WifiLoginViewModel()
        {
            // The can-execute predicate follows IsConnecting, whose setter raises the change.
            ConnectCommand = new DelegateCommand<object>(_ => Connect(), _ => !IsConnecting);
        }

        public ICommand ConnectCommand { get; }

        /// <summary>
        /// 开始连接与连接结束（列表中该项显示连接中）
        /// </summary>
        public Action StartConnAction { get; set; }

        public Action EndConnAction { get; set; }

        /// <summary>
        /// 请求关闭窗口（已连上）
        /// </summary>
        public event Action RequestClose;

        public string Ssid
        {
            get => _ssid;
            set => SetProperty(ref _ssid, value);
        }

        public string Security
        {
            get => _security;
            set => SetProperty(ref _security, value);
        }

        public string Password
        {
            get => _password;
            set => SetProperty(ref _password, value);
        }

        public bool IsConnecting
        {
            get => _isConnecting;
            set
            {
                // 连接中时连接按钮不可用
                if (SetProperty(ref _isConnecting, value))
                {
                    ((DelegateCommand<object>)ConnectCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// 上次连接失败（密码错误或设备无响应）
        /// </summary>
        public bool IsFailed
        {
            get => _isFailed;
            set => SetProperty(ref _isFailed, value);
        }

        /// <summary>
        /// 隐藏网络：按输入的名称连接
        /// </summary>
        protected virtual bool IsHidden => false;

        /// <summary>
        /// The password is cleared each time a network is chosen, so an earlier network's password
        /// is not sent with this one. A null item clears the name and empties security.
        /// </summary>
        public void UpdateScreenInfo(WifiConfigInfo wifiConfigInfo)
        {
            Ssid = wifiConfigInfo?.Name;
            Security = wifiConfigInfo?.Security ?? string.Empty;
            Password = string.Empty;
        }

        /// <summary>
        /// 设备网络变化时重读 WiFi 列表，本 WiFi 已连上则关闭
        /// </summary>
        public void RegisterWifiConnectStateSubscription(string sn)
        {
            // Dropping any earlier subscription first keeps at most one per instance, even across
            // devices.
            UnregisterWifiConnectStateSubscription();
            _subscribedSn = sn;
            // The handler ignores the message content and re-reads the whole list on every push.
            WebSocketManager.Instance.RegisterTopicHandler(sn, MessageTopic.device_net, true, (_, _, _) =>
                NetWorkService.Instance.GetWifiList(result =>
                {
                    // The match needs an exact name and Connected state; a failed read is ignored
                    // until the next push.
                    if (result is { IsSuccess: true } && result.Data.WifiList.Any(x => x.SSID == Ssid && x.State == AccessPointState.Connected))
                    {
                        RequestClose?.Invoke();
                    }
                }), WsHandlerTag);
        }

        public void UnregisterWifiConnectStateSubscription()
        {
            // Does nothing when no subscription is held, so repeated calls are harmless.
            if (!string.IsNullOrEmpty(_subscribedSn))
            {
                WebSocketManager.Instance.UnregisterTopicHandler(_subscribedSn, MessageTopic.device_net, WsHandlerTag);
                _subscribedSn = null;
            }
        }

        private void Connect()
        {
            // A blank name sends nothing and leaves the flags untouched.
            if (string.IsNullOrWhiteSpace(Ssid))
            {
                return;
            }

            // Flags are set before the request, so the button's can-execute turns false and the
            // list row is told connecting has started.
            IsConnecting = true;
            IsFailed = false;
            StartConnAction?.Invoke();
            NLogHelper.LogDebug($"连接WIFI【{Ssid}】开始");
            NetWorkService.Instance.TryConnect(Ssid, Password, IsHidden, Security, result =>
            {
                // The connecting state ends before the outcome is handled, for success and failure
                // alike.
                IsConnecting = false;
                EndConnAction?.Invoke();
                NLogHelper.LogDebug($"连接WIFI【{Ssid}】{(result is { IsSuccess: true } ? "成功" : "失败")}");
                if (result is { IsSuccess: true })
                {
                    // The subscription may also raise RequestClose for the same connection, so
                    // listeners can receive it twice.
                    RequestClose?.Invoke();
                    return;
                }

                IsFailed = true;
            });
        }
    }
}
