/*
 * Login dialog for a hidden network. It reports IsHidden as true, so the connect request carries
 * the hidden flag, and it keeps the tree item it works for.
 */
using Brireria.Bll.Model.Device;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 添加其他（隐藏）WiFi：输入名称、加密方式与密码后连接
    /// </summary>
    public class WiFiConnectVM : WifiLoginViewModel
    {
        /// <summary>
        /// 当前设备
        /// </summary>
        public TreeItemModel deviceMpdel;

        /// <summary>
        /// 可选的加密方式
        /// </summary>
        public List<string> SecurityList { get; } = new List<string> { "NONE", "WPA", "WPA2", "WPA3" };

        protected override bool IsHidden => true;

        public void RegisterWifiConnectStateSubscription()
        {
            // Subscribes only when the stored item is a device; otherwise nothing is registered.
            if (deviceMpdel is TreeDeviceItemModel device)
            {
                RegisterWifiConnectStateSubscription(device.DeviceModel.Sn);
            }
        }
    }
}
