using System.Text.Json.Nodes;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Bll.Model.FourG;
using Brireria.Tests.Device;
using Brireria.UI.MonitorControl.ViewModel.DeviceOperationLog;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The device control module (part 008) at its WPF-free points: the services its pages call,
/// against DeviceStandIn.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class DeviceControlTests
{
    private static readonly NetWorkService Network = NetWorkService.Instance;

    private static async Task<StandInDevice> StartAsync()
    {
        var settings = new StandInSettings();
        var standIn = await StandInDevice.StartAsync(settings);
        Network.SetDeviceModel(StandIn.Device(settings));
        PlayControlService.Instance.SetDeviceModel(StandIn.Device(settings));
        return standIn;
    }

    private static Task<ResultData<object>> Play(Action<Action<ResultData<object>>, string> call, string identifier) =>
        StandIn.Call<ResultData<object>>(cb => call(cb, identifier));

    [Fact]
    public async Task DeviceProgram_PlayPauseAndResume_AUsbProgramIsRefused()
    {
        await using var standIn = await StartAsync();
        var service = PlayControlService.Instance;
        int Status(int index) => (int)standIn.State.Get($"program/programInfos/{index}/statusCode");

        Assert.True((await Play(service.StartPlay, "standin-program-2")).IsSuccess);
        Assert.Equal((0, 1), (Status(0), Status(1)));
        Assert.True((await Play(service.PausePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(2, Status(1));
        Assert.True((await Play(service.ResumePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(1, Status(1));

        standIn.State.Set("program/programInfos/0/source", JsonValue.Create(4));
        Assert.Equal(DeviceState.UsbProgramCode, (await Play(service.StartPlay, "standin-program-1")).Code);
        Assert.Equal(0, Status(0));
    }

    [Fact]
    public async Task FoldMode_ChangedAndApplied_IsReadBackAndNoLongerDirty()
    {
        await using var standIn = await StartAsync();
        var service = PlayControlService.Instance;

        var baseline = (await service.GetFoldScreenConfigAsync()).Data;
        var state = PlayControlService.MapFoldScreenFromDevice(baseline);
        Assert.False(PlayControlService.IsFoldScreenDirty(baseline, state));
        state.FoldWay = FoldWay.ThreeFold;
        state.MonitorIo = true;
        Assert.True(PlayControlService.IsFoldScreenDirty(baseline, state));

        Assert.True((await service.SetFoldScreenConfigAsync(PlayControlService.BuildFoldScreenSetRequest(state, baseline))).IsSuccess);
        var read = (await service.GetFoldScreenConfigAsync()).Data;
        Assert.Equal((2, true), (read.FoldSpecialMode, read.MonitorIo));
        Assert.False(PlayControlService.IsFoldScreenDirty(read, state));
    }

    [Fact]
    public async Task WiredSettings_Applied_AreHeldAndShownInTheDevicesOperationLog()
    {
        await using var standIn = await StartAsync();
        var wired = new EthernetConfiguration { DHCPEnabled = false, IpAddress = "127.0.0.9", SubnetMask = "255.255.255.0", DefaultGateway = "127.0.0.254", Dns = ["127.0.0.53", ""] };

        Assert.True((await StandIn.Call<ResultData<EthernetListData>>(cb => Network.SetEthernetInfo(new EthernetListData([wired]), cb))).IsSuccess);
        var held = (await StandIn.Call<ResultData<EthernetListData>>(Network.GetEthernetInfo)).Data.EthernetList[0];
        Assert.Equal((wired.IpAddress, wired.SubnetMask, wired.DefaultGateway, wired.Dns[0]), (held.IpAddress, held.SubnetMask, held.DefaultGateway, held.Dns[0]));

        // The log page's view model, as the page loads and the tree selects the device.
        var logs = new DeviceOperationLogBaseViewModel();
        logs.OnLoaded();
        logs.SelectDeviceModel = new TreeDeviceItemModel(Network.DeviceModel);
        await WaitUntil(() => logs.OperationLogList.Count > 0);
        Assert.Equal("network/ethernet/set", logs.OperationLogList[0].Content);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + StandIn.Wait;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task Ap_AFailedPowerStep_IsReportedAndTheAccountStays()
    {
        await using var standIn = await StartAsync();

        var power = await StandIn.Call<ResultData<object>>(cb => Network.SetApPowerInfo(new ApPowerInfo(7), cb));
        Assert.False(power.IsSuccess);
        Assert.Equal("StandIn-AP", (await StandIn.Call<ResultData<WifiApDescription>>(Network.GetWifiApAccount)).Data.AliasName);
    }

    [Fact]
    public async Task SecuredWifi_JoinedFromTheLoginDialog_ThenForgotten()
    {
        await using var standIn = await StartAsync();
        standIn.State.Set("network/wifi/list/wifiList/1/state", JsonValue.Create(0));
        Task<ResultData<object>> Join(string password) => StandIn.Call<ResultData<object>>(cb => Network.TryConnect("StandIn-Guest", password, false, "WPA2", cb));

        // The login dialog's view model sends the password it was given.
        var login = new WifiLoginViewModel();
        login.UpdateScreenInfo(new WifiConfigInfo("StandIn-Guest", null, 60, "WPA2", AccessPointState.Disconnected));
        login.Password = "guest-pw";
        var closed = new TaskCompletionSource();
        login.RequestClose += () => closed.TrySetResult();
        login.ConnectCommand.Execute(null);
        await closed.Task.WaitAsync(StandIn.Wait);

        await StandIn.Call<ResultData<object>>(cb => Network.Disconnect("StandIn-Guest", cb));
        // A saved network rejoins with its saved password; its SSID is not one.
        Assert.False((await Join("StandIn-Guest")).IsSuccess);
        Assert.True((await Join("")).IsSuccess);

        Assert.False((await StandIn.Call<ResultData<object>>(cb => Network.Forget(Network.DeviceModel.Sn, cb))).IsSuccess);
        Assert.True((await StandIn.Call<ResultData<object>>(cb => Network.Forget("StandIn-Guest", cb))).IsSuccess);
        Assert.False((await Join("")).IsSuccess);
    }

    [Fact]
    public async Task FourGTab_ReadsTheModule_AndAppliesTheDeviceKey()
    {
        await using var standIn = await StartAsync();
        var tab = new FourGViewModel();

        tab.LoadedCommand.Execute(null);
        await WaitUntil(() => tab.ModuleInfo != null);
        Assert.Equal((MobileNetworkStatus.OnLineEntitySim, "860000000000001"), (tab.Status, tab.ModuleInfo.IMEI));

        tab.DeviceKey = "KEY-17";
        tab.ApplyDeviceKeyCommand.Execute(null);
        await WaitUntil(() => (string)standIn.State.Get("network/mobile/devicekey/deviceKey") == "KEY-17");
    }

    [Fact]
    public async Task DetectionList_RoundTrip_AndRuns()
    {
        await using var standIn = await StartAsync();
        var list = new NetworkDetection { networkConfigs = [new NetworkConfig { address = "127.0.0.1", enable = true, type = 0 }, new NetworkConfig { address = "127.0.0.8", enable = true, type = 1 }, new NetworkConfig { address = "cloud", enable = false, type = 2 }] };

        Assert.True((await StandIn.Call<ResultData<NetworkDetection>>(cb => Network.SetNetDetectionInfo(list, cb))).IsSuccess);
        var read = (await StandIn.Call<ResultData<NetworkDetection>>(Network.GetNetDetectionInfo)).Data.networkConfigs;
        Assert.Equal(list.networkConfigs.Select(x => (x.address, x.enable, x.type)), read.Select(x => (x.address, x.enable, x.type)));
        var run = await StandIn.Call<ResultData<NetworkCheckInfoResponse>>(cb => Network.CheckNetDetectionInfo(new NetworkCheckInfo(), cb));
        Assert.Equal((2, 1), (run.Data.Checked, run.Data.Reachable));

        // One address checked from the detection list's check dialog.
        var check = new NetworkCheckViewModel();
        check.SetNetworkCheckInfo(1, "127.0.0.8");
        await WaitUntil(() => !check.IsChecking);
        Assert.False(check.IsReachable);
    }
}
