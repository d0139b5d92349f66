using Brireria.Core.Device.Control.NetWork.model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.WebSocketChannel.Model.Network;

namespace brireria.Core.Device.Control.NetWork;

/// <summary>
/// 设备网络接口（HTTPS JSON）
/// </summary>
public class NetWorkRepository : DeviceRepositoryBase, INetWorkRepository
{
    public NetWorkRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    #region 有线

    public void GetNetworkConfiguration(Action<ResultData<EthernetListData>> onResult) => Post("network/ethernet/get", null, onResult);

    public void SetNetworkConfiguration(EthernetListData ethernetListData, Action<ResultData<EthernetListData>> onResult) => Post("network/ethernet/set", ethernetListData, onResult);

    #endregion

    #region AP

    public void GetWifiApAccount(Action<ResultData<WifiApDescription>> onResult) => Post("network/ap/account/get", null, onResult);

    public void ModifyWifiApAccount(WifiApDescription wifiApDescription, Action<ResultData<object>> onResult) => Post("network/ap/account/set", wifiApDescription, onResult);

    public void GetApPowerInfo(Action<ResultData<ApPowerInfo>> onResult) => Post("network/ap/power/get", null, onResult);

    public void SetApPowerInfo(ApPowerInfo apPowerInfo, Action<ResultData<object>> onResult) => Post("network/ap/power/set", apPowerInfo, onResult);

    public void GetApStatu(Action<ResultData<APStatu>> onResult) => Post("network/ap/status/get", null, onResult);

    public void SetApStatu(APStatu apStatu, Action<ResultData<APStatu>> onResult) => Post("network/ap/status/set", apStatu, onResult);

    public void GetApWallStatu(Action<ResultData<ApWallStatu>> onResult) => Post("network/ap/wall/get", null, onResult);

    public void SetApWallStatu(ApWallStatu apWallStatu, Action<ResultData<ApWallStatu>> onResult) => Post("network/ap/wall/set", apWallStatu, onResult);

    public void GetChannelList(Action<ResultData<ChannelList>> onResult) => Post("network/ap/channels/get", null, onResult);

    public void GetWifiModuleExisted(Action<ResultData<HardwareExisted>> onResult) => Post("network/wifimodule/existed", null, onResult);

    #endregion

    #region 移动网络

    public void GetHardwareExisted(Action<ResultData<HardwareExisted>> onResult) => Post("network/mobile/existed", null, onResult);

    public void GetHardwareState(Action<ResultData<HardwareState>> onResult) => Post("network/mobile/state/get", null, onResult);

    public void GetMobileNetInfo(Action<ResultData<ModuleInfo>> onResult) => Post("network/mobile/info/get", null, onResult);

    public void GetDeviceKeyInfo(Action<ResultData<DeviceKeyInfo>> onResult) => Post("network/mobile/devicekey/get", null, onResult);

    public void SetDeviceKeyInfo(DeviceKeyInfo deviceKeyInfo, Action<ResultData<object>> onResult) => Post("network/mobile/devicekey/set", deviceKeyInfo, onResult);

    public void GetCongfiguation(Action<ResultData<MobileNetworkConfiguration>> onResult) => Post("network/mobile/configuration/get", null, onResult);

    public void SetCongfiguation(MobileNetworkConfiguration configuration, Action<ResultData<object>> onResult) => Post("network/mobile/configuration/set", configuration, onResult);

    public void GetAPNInfo(Action<ResultData<APNs>> onResult) => Post("network/mobile/apn/get", null, onResult);

    public void SetAPNInfo(APNs apns, Action<ResultData<object>> onResult) => Post("network/mobile/apn/set", apns, onResult);

    public void GetFligthMode(Action<ResultData<FlightMode>> onResult) => Post("network/mobile/flightmode/get", null, onResult);

    public void SetFligthMode(FlightMode flightMode, Action<ResultData<object>> onResult) => Post("network/mobile/flightmode/set", flightMode, onResult);

    public void GetSoftSimModeInfo(Action<ResultData<SoftSimModeInfo>> onResult) => Post("network/mobile/simmode/get", null, onResult);

    public void GetMobileNetStatus(Action<ResultData<MobileNetStatus>> onResult) => Post("network/mobile/status/get", null, onResult);

    #endregion

    public void GetGPSInfo(Action<ResultData<WSGpsInfo>> onResult) => Post("network/gps/get", null, onResult);

    #region WiFi

    public void TryConnect(string ssid, string password, bool hiddenSSID, string security, Action<ResultData<object>> onResult, object obj = null)
        => Post("network/wifi/connect", new { ssid, password, hiddenSSID, security }, onResult);

    public void Disconnect(string ssid, Action<ResultData<object>> onResult, object obj = null) => Post("network/wifi/disconnect", new { ssid }, onResult);

    public void Forget(string ssid, Action<ResultData<object>> onResult, object obj = null) => Post("network/wifi/forget", new { ssid }, onResult);

    public void GetWifiIPConfig(Action<ResultData<WifiIPConfigInfo>> onResult) => Post("network/wifi/ipconfig/get", null, onResult);

    public void SetWifiIPConfig(WifiIPConfigInfo wifiIPConfigInfo, Action<ResultData<WifiIPConfigInfo>> onResult) => Post("network/wifi/ipconfig/set", wifiIPConfigInfo, onResult);

    public void GetWifiEnabled(Action<ResultData<WifiState>> onResult, object obj = null) => Post("network/wifi/enabled/get", null, onResult);

    public void SetWifiEnabled(bool enable, Action<ResultData<object>> onResult, object obj = null) => Post("network/wifi/enabled/set", new { enable }, onResult);

    public void SetWifiApState(WiFiAPStationState wiFiApStationState, Action<ResultData<object>> onResult, object obj = null) => Post("network/wifi/apstate/set", wiFiApStationState, onResult);

    public void GetWifiList(Action<ResultData<WifiDescriptionList>> onResult, object obj = null) => Post("network/wifi/list/get", null, onResult);

    public ResultData<WifiDescriptionList> GetWifiListSync() => PostSync<WifiDescriptionList>("network/wifi/list/get");

    #endregion

    #region 网络检测

    public void GetNetDetectionInfo(Action<ResultData<NetworkDetection>> onResult) => Post("network/detection/get", null, onResult);

    public void SetNetDetectionInfo(NetworkDetection networkDetection, Action<ResultData<NetworkDetection>> onResult) => Post("network/detection/set", networkDetection, onResult);

    public void CheckNetDetectionInfo(NetworkCheckInfo networkCheckInfo, Action<ResultData<NetworkCheckInfoResponse>> onResult) => Post("network/detection/check", networkCheckInfo, onResult);

    #endregion
}
