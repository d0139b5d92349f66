using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Base.MessageCenter;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using Brireria.Core.Device.WebSocketChannel.Model.Program;
using Brireria.Tests.Device;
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
    public async Task DeviceProgram_PlayPauseAndResume_AreHeldAndPushedToTheProgramList()
    {
        await using var standIn = await StartAsync();
        var service = PlayControlService.Instance;
        int Status(int index) => (int)standIn.State.Get($"program/programInfos/{index}/statusCode");
        // The page's network tab keeps the device's push channel open; the program list hears the play pushes.
        var connected = new TaskCompletionSource();
        WebSocketManager.Instance.RegisterTopicHandler(standIn.Settings.Sn, MessageTopic.device_net, true, (_, _, _) => connected.TrySetResult(), "play-test");
        var pushes = new System.Collections.Concurrent.ConcurrentQueue<WSPlayEvent>();
        EventHandler<MessageEventArgs> heard = (_, e) => pushes.Enqueue((WSPlayEvent)e.Data);
        MessageCenter.Instance.Subscribe("DEVICE_PLAY_STATUS_CHANGED", heard);
        await connected.Task.WaitAsync(StandIn.Wait);

        Assert.True((await Play(service.StartPlay, "standin-program-2")).IsSuccess);
        Assert.Equal((0, 1), (Status(0), Status(1)));
        Assert.True((await Play(service.PausePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(2, Status(1));
        Assert.True((await Play(service.ResumePlay, "standin-program-2")).IsSuccess);
        Assert.Equal(1, Status(1));
        await WaitUntil(() => pushes.Count == 3);
        Assert.All(pushes, p => Assert.Equal((standIn.Settings.Sn, "standin-program-2"), (p.Sn, p.Identifier)));
        Assert.Equal([1, 4, 1], pushes.Select(p => p.PlayType));
        MessageCenter.Instance.Unsubscribe("DEVICE_PLAY_STATUS_CHANGED", heard);
        WebSocketManager.Instance.UnregisterTopicHandler(standIn.Settings.Sn, MessageTopic.device_net, "play-test");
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
    public async Task ApPower_IsHeld_AndAFailedPowerStepIsReportedAsFailed()
    {
        await using var standIn = await StartAsync();
        Task<ResultData<object>> SetPower(int mode) => StandIn.Call<ResultData<object>>(cb => Network.SetApPowerInfo(new ApPowerInfo(mode), cb));

        Assert.True((await SetPower(1)).IsSuccess);
        Assert.Equal(1, (await StandIn.Call<ResultData<ApPowerInfo>>(Network.GetApPowerInfo)).Data.value);
        // The failure the AP submit stops on before it sends the account (NetworkControlVM.SetAPInfo, traced).
        Assert.False((await SetPower(7)).IsSuccess);
    }
}
