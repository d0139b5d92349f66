/*
 * Reads and writes the current device's mobile-network settings through NetWorkService callbacks.
 * Load fills the status, module info, device key and config from one read. Each apply command sets
 * IsApplying and sends its part; when it completes, it clears IsApplying and reloads, so the
 * fields are refilled from a fresh read. Config apply is two calls in sequence: the APN call is
 * sent only after the data-and-roaming call succeeds.
 */
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device;
using Brireria.Bll.Model.FourG;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 移动网络（4G）页：经 NetWorkService 读取当前设备的模块、SIM 与配置，并下发设备密钥、飞行模式与数据配置
    /// </summary>
    public class FourGViewModel : ViewModelBase
    {
        /// <summary>
        /// Shows as read failed until the first load returns.
        /// </summary>
        private MobileNetworkStatus _status = MobileNetworkStatus.ReadFailed;
        private MobileNetworkModuleInfo _moduleInfo;
        private MobileNetworkConfigInfo _configInfo;
        private string _deviceKey;
        private bool _isLoading;
        private bool _isApplying;

        public FourGViewModel()
        {
            LoadedCommand = new DelegateCommand<object>(_ => Load());
            ApplyDeviceKeyCommand = new DelegateCommand<object>(_ => ApplyDeviceKey());
            ApplyConfigCommand = new DelegateCommand<object>(_ => ApplyConfig());
            FlightModeCommand = new DelegateCommand<object>(_ => ApplyFlightMode());
        }

        public ICommand LoadedCommand { get; }

        public ICommand ApplyDeviceKeyCommand { get; }

        public ICommand ApplyConfigCommand { get; }

        public ICommand FlightModeCommand { get; }

        public MobileNetworkStatus Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        public MobileNetworkModuleInfo ModuleInfo
        {
            get => _moduleInfo;
            set => SetProperty(ref _moduleInfo, value);
        }

        /// <summary>
        /// 数据、漫游、飞行模式与 APN；读不到时为空
        /// </summary>
        public MobileNetworkConfigInfo ConfigInfo
        {
            get => _configInfo;
            set => SetProperty(ref _configInfo, value);
        }

        public string DeviceKey
        {
            get => _deviceKey;
            set => SetProperty(ref _deviceKey, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public bool IsApplying
        {
            get => _isApplying;
            set => SetProperty(ref _isApplying, value);
        }

        public void Load()
        {
            IsLoading = true;
            // The callback assigns every field, nulls included, so a failed read clears old module
            // and config values instead of leaving them on screen.
            NetWorkService.Instance.GetFourGInfo((status, result) =>
            {
                NLogHelper.LogDebug("4G信息读取：" + status);
                Status = status;
                ModuleInfo = result?.MobileNetworkModuleInfo;
                // The editable key starts as the device's current key; a null module gives a null
                // key.
                DeviceKey = result?.MobileNetworkModuleInfo?.DeviceKey;
                // Config comes only with an AllInfoResult. Any other result type leaves ConfigInfo
                // null, and then the flight-mode and config commands return without sending
                // anything.
                ConfigInfo = (result as AllInfoResult)?.MobileNetworkConfigInfo;
                IsLoading = false;
            });
        }

        private void ApplyDeviceKey()
        {
            IsApplying = true;
            // A null key is sent as an empty string.
            NetWorkService.Instance.SetDeviceKey(DeviceKey ?? string.Empty, OnApplied);
        }

        private void ApplyFlightMode()
        {
            if (ConfigInfo == null)
            {
                return;
            }

            IsApplying = true;
            // Sends the FlightModeEnable value currently held in ConfigInfo; no separate field
            // stores the requested state.
            NetWorkService.Instance.SetFligthMode(ConfigInfo.FlightModeEnable, OnApplied);
        }

        /// <summary>
        /// 先下发数据与漫游，成功后再下发 APN
        /// </summary>
        private void ApplyConfig()
        {
            if (ConfigInfo == null)
            {
                return;
            }

            IsApplying = true;
            // ConfigInfo is read again inside the callback, so the APN call uses its values at
            // that moment.
            NetWorkService.Instance.SetCongfiguation(ConfigInfo, success =>
            {
                if (success)
                {
                    NetWorkService.Instance.SetAPNInfo(ConfigInfo, OnApplied);
                    return;
                }

                // A failed first step skips the APN call and goes straight to the reload.
                OnApplied(false);
            });
        }

        /// <summary>
        /// 下发后重读，界面显示设备上的实际值
        /// </summary>
        private void OnApplied(bool success)
        {
            NLogHelper.LogInfo("4G设置下发：" + success);
            // Runs the same way for success and failure; the result only reaches the log.
            IsApplying = false;
            Load();
        }
    }
}
