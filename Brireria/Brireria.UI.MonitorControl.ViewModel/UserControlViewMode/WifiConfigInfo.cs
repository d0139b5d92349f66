/*
 * One scanned network as shown in the list. Name, MAC, level, security and access-point state are
 * plain values, and only ConnectingVisibility raises change notifications.
 */
using brireria.Core.Device.Control.NetWork;
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// WiFi 列表中的一项
    /// </summary>
    public class WifiConfigInfo : ViewModelBase
    {
        private bool _connectingVisibility;

        public WifiConfigInfo()
        {
        }

        public WifiConfigInfo(string wifiName, string wifiMac, int wifiLevel, string wifiSecurity, AccessPointState state)
        {
            Name = wifiName;
            Mac = wifiMac;
            Level = wifiLevel;
            // A null security becomes empty, matching the property's default.
            Security = wifiSecurity ?? string.Empty;
            State = state;
        }

        public string Name { get; set; }

        public string Mac { get; set; }

        /// <summary>
        /// 信号强度
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// 加密方式，NONE 为开放网络
        /// </summary>
        public string Security { get; set; } = string.Empty;

        public AccessPointState State { get; set; }

        /// <summary>
        /// 正在连接
        /// </summary>
        public bool ConnectingVisibility
        {
            get => _connectingVisibility;
            set => SetProperty(ref _connectingVisibility, value);
        }

        /// <summary>
        /// Joins name, security, level and state with spaces; the MAC is left out.
        /// </summary>
        public override string ToString() => $"{Name} {Security} {Level} {State}";
    }
}
