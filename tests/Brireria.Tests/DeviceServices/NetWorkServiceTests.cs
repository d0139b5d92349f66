using System.Text.Json.Nodes;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Model.FourG;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.WebSocketChannel.Model.Network;
using Brireria.Tests.Device;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// NetWorkService (part 003) reading and setting a device's network, against DeviceStandIn.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class NetWorkServiceTests
{
    /// <summary>
    /// This singleton keeps the device model set in StartAsync for all later calls in the test.
    /// </summary>
    private static readonly NetWorkService Service = NetWorkService.Instance;

    private static async Task<StandInDevice> StartAsync()
    {
        var settings = new StandInSettings();
        var standIn = await StandInDevice.StartAsync(settings);
        Service.SetDeviceModel(StandIn.Device(settings));
        return standIn;
    }

    [Fact]
    public async Task EthernetAndAp_AreReadAndSet()
    {
        await using var standIn = await StartAsync();

        var ethernet = await StandIn.Call<ResultData<EthernetListData>>(Service.GetEthernetInfo);
        Assert.False(ethernet.Data.EthernetList[0].DHCPEnabled);
        ethernet.Data.EthernetList[0].DHCPEnabled = true;
        Assert.True((await StandIn.Call<ResultData<EthernetListData>>(cb => Service.SetEthernetInfo(ethernet.Data, cb))).IsSuccess);
        Assert.True((await StandIn.Call<ResultData<EthernetListData>>(Service.GetEthernetInfo)).Data.EthernetList[0].DHCPEnabled);

        Assert.True((await StandIn.Call<ResultData<APStatu>>(cb => Service.SetApStatu(new APStatu { enable = false }, cb))).IsSuccess);
        Assert.False((await StandIn.Call<ResultData<APStatu>>(Service.GetApStatu)).Data.enable);
        // Only the alias is read back, and the password is never checked.
        await StandIn.Call<ResultData<object>>(cb => Service.SetWifiApAccount(new WifiApDescription("Hall", "87654321"), cb));
        Assert.Equal("Hall", (await StandIn.Call<ResultData<WifiApDescription>>(Service.GetWifiApAccount)).Data.AliasName);
        Assert.Equal(3, (await StandIn.Call<ResultData<ChannelList>>(Service.GetChannelList)).Data.Result.Count);
    }

    [Fact]
    public async Task Wifi_OnOff_ScanConnectDisconnectAndForget()
    {
        await using var standIn = await StartAsync();

        await StandIn.Call<ResultData<object>>(cb => Service.SetWifiEnabled(false, cb));
        // OpenState is 0 after switching Wi-Fi off and 1 after switching it on.
        Assert.Equal(0, (await StandIn.Call<ResultData<WifiState>>(cb => Service.GetWifiEnabled(cb))).Data.OpenState);
        await StandIn.Call<ResultData<object>>(cb => Service.SetWifiEnabled(true, cb));
        Assert.Equal(1, (await StandIn.Call<ResultData<WifiState>>(cb => Service.GetWifiEnabled(cb))).Data.OpenState);

        // An open network needs no password.
        Assert.True((await StandIn.Call<ResultData<object>>(cb => Service.TryConnect("StandIn-Lab", "", false, "NONE", cb))).IsSuccess);
        // Forgetting the guest network should leave it Disconnected, while the office network
        // stays Saved.
        await StandIn.Call<ResultData<object>>(cb => Service.Forget("StandIn-Guest", cb));
        // The synchronous list call needs no callback. ToDictionary would throw if one SSID
        // appeared twice.
        var list = Service.GetWifiListSync().Data.WifiList.ToDictionary(x => x.SSID, x => x.State);
        Assert.Equal(AccessPointState.Connected, list["StandIn-Lab"]);
        Assert.Equal(AccessPointState.Saved, list["StandIn-Office"]);
        Assert.Equal(AccessPointState.Disconnected, list["StandIn-Guest"]);

        // After a disconnect, a fresh scan shows the network as Saved: it is kept but no longer
        // connected.
        await StandIn.Call<ResultData<object>>(cb => Service.Disconnect("StandIn-Lab", cb));
        var scan = await StandIn.Call<ResultData<WifiDescriptionList>>(cb => Service.GetWifiList(cb));
        Assert.Equal(AccessPointState.Saved, scan.Data.WifiList.Single(x => x.SSID == "StandIn-Lab").State);
    }

    [Fact]
    public async Task NetDetectionAndGps_AreReadFromTheDevice()
    {
        await using var standIn = await StartAsync();
        standIn.State.Set("network/gps", JsonNode.Parse("""{ "longitude": 113.9, "latitude": 22.5 }"""));

        var detection = await StandIn.Call<ResultData<NetworkDetection>>(Service.GetNetDetectionInfo);
        Assert.Equal("127.0.0.1", detection.Data.networkConfigs.Single().address);
        var check = await StandIn.Call<ResultData<NetworkCheckInfoResponse>>(cb => Service.CheckNetDetectionInfo(new NetworkCheckInfo(), cb));
        // The check reports one target checked and one reachable.
        Assert.Equal((1, 1), (check.Data.Checked, check.Data.Reachable));

        var gps = await StandIn.Call<ResultData<WSGpsInfo>>(cb => Service.GetGPSInfo(StandIn.Device(standIn.Settings), cb));
        Assert.Equal((113.9, 22.5), (gps.Data.Longitude, gps.Data.Latitude));
    }

    /// <summary>
    /// The two callback values become one tuple, because StandIn.Call carries a single result.
    /// </summary>
    private static Task<(MobileNetworkStatus Status, GetFourGInfoBaseResult Result)> GetFourGInfoAsync() =>
        StandIn.Call<(MobileNetworkStatus, GetFourGInfoBaseResult)>(cb => Service.GetFourGInfo((status, result) => cb((status, result))));

    [Fact]
    public async Task GetFourGInfo_ReadsTheWholeChain()
    {
        await using var standIn = await StartAsync();

        var (status, result) = await GetFourGInfoAsync();

        Assert.Equal(MobileNetworkStatus.OnLineEntitySim, status);
        var all = Assert.IsType<AllInfoResult>(result);
        Assert.Equal(("EC20", "860000000000001", "Stand-in"), (all.MobileNetworkModuleInfo.ModuleType, all.MobileNetworkModuleInfo.IMEI, all.MobileNetworkModuleInfo.AliasName));
        Assert.True(all.IsEntitySim);
        Assert.True(all.MobileNetworkConfigInfo.IsMobileDataOpen);
        Assert.True(all.MobileNetworkConfigInfo.ApnInfo.IsUsed);
    }

    [Fact]
    public async Task GetFourGInfo_WithoutAModule_SaysModuleNotInstalled()
    {
        await using var standIn = await StartAsync();
        // Setting the mobile state to null removes the module, which gives ModuleNotInstalled and
        // no result.
        standIn.State.Set("network/mobile", null);

        var (status, result) = await GetFourGInfoAsync();

        Assert.Equal(MobileNetworkStatus.ModuleNotInstalled, status);
        Assert.Null(result);
    }

    [Fact]
    public async Task FourGSettings_DeviceKeyFlightModeDataAndApn_AreSet()
    {
        await using var standIn = await StartAsync();

        // These setters answer a plain bool instead of a ResultData.
        Assert.True(await StandIn.Call<bool>(cb => Service.SetDeviceKey("KEY-42", cb)));
        // The single APN is marked as not used, which decides the final status.
        var config = new MobileNetworkConfigInfo(false, false, true, true, [new ApnInfo { IsUsed = false }]);
        Assert.True(await StandIn.Call<bool>(cb => Service.SetCongfiguation(config, cb)));
        Assert.True(await StandIn.Call<bool>(cb => Service.SetAPNInfo(config, cb)));
        Assert.True(await StandIn.Call<bool>(cb => Service.SetFligthMode(true, cb)));

        // Reading the whole chain again shows what each setter stored on the device.
        var (status, result) = await GetFourGInfoAsync();
        var all = Assert.IsType<AllInfoResult>(result);
        Assert.Equal("KEY-42", all.MobileNetworkModuleInfo.DeviceKey);
        Assert.True(all.MobileNetworkConfigInfo.FlightModeEnable);
        Assert.False(all.MobileNetworkConfigInfo.IsMobileDataOpen);
        Assert.True(all.MobileNetworkConfigInfo.DataRoamingState);
        // No APN in use any more
        Assert.Equal(MobileNetworkStatus.ApnNotApplication, status);
    }
}
