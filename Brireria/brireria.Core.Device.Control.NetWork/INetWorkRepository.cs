/*
 * Declares the device network operations, grouped as wired Ethernet, AP hotspot, mobile network,
 * GPS, WiFi station and network detection. Almost every call is asynchronous and reports through
 * an onResult callback that carries a ResultData of the typed payload. GetWifiListSync is the
 * single blocking variant and returns its result directly.
 */
using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel.Model.Network;

namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// 设备网络：有线、AP、WiFi、移动网络（4G）、GPS 与网络检测
/// </summary>
public interface INetWorkRepository
{
    void GetNetworkConfiguration(Action<ResultData<EthernetListData>> onResult);
    /// <summary>
    /// Sends the full Ethernet list and receives an EthernetListData back in the callback.
    /// </summary>
    void SetNetworkConfiguration(EthernetListData ethernetListData, Action<ResultData<EthernetListData>> onResult);

    void GetWifiApAccount(Action<ResultData<WifiApDescription>> onResult);
    /// <summary>
    /// This setter, like the AP power, device key, mobile configuration, APN and flight mode
    /// setters, reports an untyped object payload, so callers learn only success or failure from
    /// the ResultData.
    /// </summary>
    void ModifyWifiApAccount(WifiApDescription wifiApDescription, Action<ResultData<object>> onResult);
    void GetApPowerInfo(Action<ResultData<ApPowerInfo>> onResult);
    void SetApPowerInfo(ApPowerInfo apPowerInfo, Action<ResultData<object>> onResult);
    void GetApStatu(Action<ResultData<APStatu>> onResult);
    /// <summary>
    /// Unlike the account and power setters, the AP status and wall status setters hand back their
    /// typed state.
    /// </summary>
    void SetApStatu(APStatu apStatu, Action<ResultData<APStatu>> onResult);
    void GetApWallStatu(Action<ResultData<ApWallStatu>> onResult);
    void SetApWallStatu(ApWallStatu apWallStatu, Action<ResultData<ApWallStatu>> onResult);
    void GetChannelList(Action<ResultData<ChannelList>> onResult);
    /// <summary>
    /// The WiFi module check shares the HardwareExisted model with GetHardwareExisted below.
    /// </summary>
    void GetWifiModuleExisted(Action<ResultData<HardwareExisted>> onResult);

    /// <summary>
    /// Starts the mobile network group, which runs through GetMobileNetStatus.
    /// </summary>
    void GetHardwareExisted(Action<ResultData<HardwareExisted>> onResult);
    void GetHardwareState(Action<ResultData<HardwareState>> onResult);
    void GetMobileNetInfo(Action<ResultData<ModuleInfo>> onResult);
    void GetDeviceKeyInfo(Action<ResultData<DeviceKeyInfo>> onResult);
    void SetDeviceKeyInfo(DeviceKeyInfo deviceKeyInfo, Action<ResultData<object>> onResult);
    void GetCongfiguation(Action<ResultData<MobileNetworkConfiguration>> onResult);
    void SetCongfiguation(MobileNetworkConfiguration configuration, Action<ResultData<object>> onResult);
    void GetAPNInfo(Action<ResultData<APNs>> onResult);
    void SetAPNInfo(APNs apns, Action<ResultData<object>> onResult);
    void GetFligthMode(Action<ResultData<FlightMode>> onResult);
    void SetFligthMode(FlightMode flightMode, Action<ResultData<object>> onResult);
    void GetSoftSimModeInfo(Action<ResultData<SoftSimModeInfo>> onResult);
    void GetMobileNetStatus(Action<ResultData<MobileNetStatus>> onResult);

    void GetGPSInfo(Action<ResultData<WSGpsInfo>> onResult);

    void TryConnect(string ssid, string password, bool hiddenSSID, string security, Action<ResultData<object>> onResult, object obj = null);
    void Disconnect(string ssid, Action<ResultData<object>> onResult, object obj = null);
    void Forget(string ssid, Action<ResultData<object>> onResult, object obj = null);
    void GetWifiIPConfig(Action<ResultData<WifiIPConfigInfo>> onResult);
    void SetWifiIPConfig(WifiIPConfigInfo wifiIPConfigInfo, Action<ResultData<WifiIPConfigInfo>> onResult);
    void GetWifiEnabled(Action<ResultData<WifiState>> onResult, object obj = null);
    void SetWifiEnabled(bool enable, Action<ResultData<object>> onResult, object obj = null);
    void SetWifiApState(WiFiAPStationState wiFiApStationState, Action<ResultData<object>> onResult, object obj = null);
    void GetWifiList(Action<ResultData<WifiDescriptionList>> onResult, object obj = null);
    /// <summary>
    /// Returns only when the list request completes, so it blocks the calling thread.
    /// </summary>
    ResultData<WifiDescriptionList> GetWifiListSync();

    void GetNetDetectionInfo(Action<ResultData<NetworkDetection>> onResult);
    void SetNetDetectionInfo(NetworkDetection networkDetection, Action<ResultData<NetworkDetection>> onResult);
    /// <summary>
    /// An empty address in the NetworkCheckInfo means every enabled address is checked. The
    /// response counts the addresses checked and the addresses found reachable.
    /// </summary>
    void CheckNetDetectionInfo(NetworkCheckInfo networkCheckInfo, Action<ResultData<NetworkCheckInfoResponse>> onResult);
}
