using System.Text.Json.Nodes;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Base.MessageCenter;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Tests.Device;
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
        // Each singleton gets its own DeviceModel built from the same settings.
        Network.SetDeviceModel(StandIn.Device(settings));
        PlayControlService.Instance.SetDeviceModel(StandIn.Device(settings));
        return standIn;
    }

    /// <summary>
    /// Hands the program identifier to one of the service's play methods and awaits the result of
    /// its callback.
    /// </summary>
    private static Task<ResultData<object>> Play(Action<Action<ResultData<object>>, string> call, string identifier) =>
        StandIn.Call<ResultData<object>>(cb => call(cb, identifier));

    [Fact]
    public async Task DeviceProgram_PlayPauseAndResume_AreHeldAndPushedToTheProgramList()
    {
        await using var standIn = await StartAsync();
        var service = PlayControlService.Instance;
        int Status(int index) => (int)standIn.State.Get($"program/programInfos/{index}/statusCode");
        // The page's network tab keeps the device's push channel open; the program list hears the play pushes.
        var connected = new TaskCompletionSource();
        // The play commands wait until this handler fires, so the status pushes they cause are
        // sent over an open channel.
        WebSocketManager.Instance.RegisterTopicHandler(standIn.Settings.Sn, MessageTopic.device_net, true, (_, _, _) => connected.TrySetResult(), "play-test");
        var pushes = new System.Collections.Concurrent.ConcurrentQueue<WSPlayEvent>();
        EventHandler<MessageEventArgs> heard = (_, e) => pushes.Enqueue((WSPlayEvent)e.Data);
        // Each DEVICE_PLAY_STATUS_CHANGED message carries a WSPlayEvent. The handler casts it and
        // queues it, and the concurrent queue allows it to be raised from another thread.
        MessageCenter.Instance.Subscribe("DEVICE_PLAY_STATUS_CHANGED", heard);
        await connected.Task.WaitAsync(StandIn.Wait);

        Assert.True((await Play(service.StartPlay, "standin-program-2")).IsSuccess);
        // Starting program 2 leaves the first program at 0 and sets the second to 1; pause then
        // sets it to 2, and resume sets it back to 1.
        Assert.Equal((0, 1), (Status(0), Status(1)));
        Assert.True((await Play(service.PausePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(2, Status(1));
        Assert.True((await Play(service.ResumePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(1, Status(1));
        // Pushes arrive asynchronously, so the test waits for all three before checking them: play
        // types 1, 4 and 1 for start, pause and resume.
        await WaitUntil(() => pushes.Count == 3);
        Assert.All(pushes, p => Assert.Equal((standIn.Settings.Sn, "standin-program-2"), (p.Sn, p.Identifier)));
        Assert.Equal([1, 4, 1], pushes.Select(p => p.PlayType));
        // MessageCenter and WebSocketManager are singletons, so this test's subscriber and handler
        // are removed before it ends.
        MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_STATUS_CHANGED", heard);
        WebSocketManager.Instance.UnregisterTopicHandler(standIn.Settings.Sn, MessageTopic.device_net, "play-test");
    }

    [Fact]
    public async Task FoldMode_ChangedAndApplied_IsReadBackAndNoLongerDirty()
    {
        await using var standIn = await StartAsync();
        var service = PlayControlService.Instance;

        // baseline is the device's config. MapFoldScreenFromDevice turns it into an editable
        // state, and that state compares clean against its own source.
        var baseline = (await service.GetFoldScreenConfigAsync()).Data;
        var state = PlayControlService.MapFoldScreenFromDevice(baseline);
        Assert.False(PlayControlService.IsFoldScreenDirty(baseline, state));
        // Changing the fold way and monitor IO makes the state dirty against the baseline.
        state.FoldWay = FoldWay.ThreeFold;
        state.MonitorIo = true;
        Assert.True(PlayControlService.IsFoldScreenDirty(baseline, state));

        // The set request is built from the edited state and the baseline. Reading back gives
        // FoldSpecialMode 2 for ThreeFold and MonitorIo true, so the state now matches the device
        // and is clean.
        Assert.True((await service.SetFoldScreenConfigAsync(PlayControlService.BuildFoldScreenSetRequest(state, baseline))).IsSuccess);
        var read = (await service.GetFoldScreenConfigAsync()).Data;
        Assert.Equal((2, true), (read.FoldSpecialMode, read.MonitorIo));
        Assert.False(PlayControlService.IsFoldScreenDirty(read, state));
    }

    /// <summary>
    /// Polls every 20 ms and fails the test once StandIn.Wait has passed.
    /// </summary>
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
    public async Task ApPower_IsHeld_AndAFailedPowerStepIsReportedAsFailed()
    {
        await using var standIn = await StartAsync();
        // Sends a power mode through SetApPowerInfo and awaits its callback result.
        Task<ResultData<object>> SetPower(int mode) => StandIn.Call<ResultData<object>>(cb => Network.SetApPowerInfo(new ApPowerInfo(mode), cb));

        Assert.True((await SetPower(1)).IsSuccess);
        // The value read back is the mode that was just set.
        Assert.Equal(1, (await StandIn.Call<ResultData<ApPowerInfo>>(Network.GetApPowerInfo)).Data.value);
        // The failure the AP submit stops on before it sends the account (NetworkControlVM.SetAPInfo, traced).
        Assert.False((await SetPower(7)).IsSuccess);
    }

    [Fact]
    public async Task SecuredWifi_JoinedFromTheLoginDialog_ThenForgotten()
    {
        await using var standIn = await StartAsync();
        string guest = "network/wifi/list/wifiList/1/";
        standIn.State.Set(guest + "state", JsonValue.Create(0));

        // The login dialog's view model sends the password it was given, and closes once joined.
        var login = new WifiLoginViewModel();
        // Loads the network the dialog will join, StandIn-Guest, before the password is typed.
        login.UpdateScreenInfo(new WifiConfigInfo("StandIn-Guest", null, 60, "WPA2", AccessPointState.Disconnected));
        login.Password = "guest-pw";
        var closed = new TaskCompletionSource();
        login.RequestClose += () => closed.TrySetResult();
        // The command completes later; RequestClose marks the join as finished, so the test waits
        // on that event rather than on Execute.
        login.ConnectCommand.Execute(null);
        await closed.Task.WaitAsync(StandIn.Wait);
        Assert.Equal((1, "guest-pw"), ((int)standIn.State.Get(guest + "state"), (string)standIn.State.Get(guest + "password")));

        // Forgetting the network clears its stored password on the device.
        Assert.True((await StandIn.Call<ResultData<object>>(cb => Network.Forget("StandIn-Guest", cb))).IsSuccess);
        Assert.Null(standIn.State.Get(guest + "password"));
    }

    [Fact]
    public async Task DetectionList_RoundTrip_AndAnAddressChecked()
    {
        await using var standIn = await StartAsync();
        // Three entries with distinct types, one of them disabled, so the round trip checks
        // address, enable and type for each entry in order.
        var list = new NetworkDetection { networkConfigs = [new NetworkConfig { address = "127.0.0.1", enable = true, type = 0 }, new NetworkConfig { address = "127.0.0.8", enable = true, type = 1 }, new NetworkConfig { address = "cloud", enable = false, type = 2 }] };

        Assert.True((await StandIn.Call<ResultData<NetworkDetection>>(cb => Network.SetNetDetectionInfo(list, cb))).IsSuccess);
        var read = (await StandIn.Call<ResultData<NetworkDetection>>(Network.GetNetDetectionInfo)).Data.networkConfigs;
        Assert.Equal(list.networkConfigs.Select(x => (x.address, x.enable, x.type)), read.Select(x => (x.address, x.enable, x.type)));

        // One address checked from the detection list's check dialog.
        var check = new NetworkCheckViewModel();
        // The check runs in the background, and IsChecking turning false marks its end; the
        // address is expected to be unreachable.
        check.SetNetworkCheckInfo(1, "127.0.0.8");
        await WaitUntil(() => !check.IsChecking);
        Assert.False(check.IsReachable);
    }
}
