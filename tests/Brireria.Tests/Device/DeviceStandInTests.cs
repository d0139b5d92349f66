using System.Text;
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Control.NetWork.model;
using Brireria.Core.Device.WebSocketChannel;
using Brireria.Core.Device.WebSocketChannel.Model;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.Device;

/// <summary>
/// The device layer against DeviceStandIn on 127.0.0.1 at the device ports (16674 HTTPS, 16675 WebSocket).
/// One collection: the stand-ins share those ports.
/// </summary>
[Collection(Name)]
public class DeviceStandInTests
{
    public const string Name = "DeviceStandIn";
    /// <summary>
    /// The upper bound for every awaited callback or push; WaitAsync throws a TimeoutException once
    /// it passes.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static DeviceModel StandInDeviceModel(StandInSettings settings) => new()
    {
        Sn = settings.Sn,
        ProductName = "T6",
        IpAddress = settings.Address,
        TerminalEntrancePortHttps = settings.HttpsPort,
        TerminalEntrancePortWebSocket = settings.WebSocketPort,
        SFConfig = new SupportedFunctionConfig
        {
            ConfigInfo = new FunctionConfigInfo { Network = new NetworkFunctionConfig { Log4GModule = true } }
        },
    };

    /// <summary>Only a 4G module (type code 3) has the 4G log; a 5G module or none has not.</summary>
    [Theory]
    [InlineData(3, true)]
    [InlineData(4, false)]
    [InlineData(null, false)]
    public async Task CheckIsSupportFourGLogAsync_AsksTheDeviceForIts4GModule(int? moduleTypeCode, bool expected)
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        // A null code removes the whole network/mobile node, so the device reports no mobile
        // module at all.
        if (moduleTypeCode == null)
        {
            standIn.State.Set("network/mobile", null);
        }
        else
        {
            standIn.State.Set("network/mobile/info/moduleTypeCode", System.Text.Json.Nodes.JsonValue.Create(moduleTypeCode.Value));
        }

        var answer = new TaskCompletionSource<bool>();
        // The check answers through a callback, and SetResult completes the task that the assert
        // awaits.
        StandInDeviceModel(settings).CheckIsSupportFourGLogAsync(answer.SetResult);

        Assert.Equal(expected, await answer.Task.WaitAsync(Wait));
    }

    [Fact]
    public async Task Requests_ToAStoppedDevice_EndInANoResponseError()
    {
        var settings = new StandInSettings();
        await (await StandInDevice.StartAsync(settings)).DisposeAsync();

        var result = new TaskCompletionSource<ResultData<ModuleInfo>>();
        new DeviceControlRepositories(StandInDeviceModel(settings)).NetWorkRepository.GetMobileNetInfo(result.SetResult);

        var answer = await result.Task.WaitAsync(Wait);
        Assert.False(answer.IsSuccess);
        // A request with no reply ends in a failed result carrying GatewayProtocol.NoResponseCode
        // rather than an exception.
        Assert.Equal(GatewayProtocol.NoResponseCode, answer.Code);
    }

    /// <summary>
    /// A handler registered on an open connection first gets its topic's last push; once the
    /// device's socket has dropped, a new one gets nothing.
    /// </summary>
    [Fact]
    public async Task Pushes_ReachTheHandlersOfTheirTopic_UnderEachSpellingOfIt()
    {
        var settings = new StandInSettings();
        var standIn = await StandInDevice.StartAsync(settings);
        var device = StandInDeviceModel(settings);
        var repositories = new DeviceControlRepositories(device);
        var gps = new TaskCompletionSource<string>();
        var net = new TaskCompletionSource<string>();
        var manager = WebSocketManager.Instance;
        try
        {
            // Both handlers are in place before the second one connects, which brings both pushes.
            manager.RegisterTopicHandler(device.Sn, MessageTopic.device_net, false,
                (topic, sn, data) => { if (topic == MessageTopic.device_net.ToString()) net.TrySetResult(Encoding.UTF8.GetString(data.Span)); }, "test");
            // Each handler checks the topic name before completing its source, so a push for
            // another topic cannot satisfy it; the GPS handler records the serial it was handed.
            manager.RegisterTopicHandler(device.Sn, MessageTopic.NetWorkGPS_Topic, true,
                (topic, sn, data) => { if (topic == MessageTopic.NetWorkGPS_Topic.ToString()) gps.TrySetResult(sn); }, "test");

            Assert.Equal(device.Sn, await gps.Task.WaitAsync(Wait));
            Assert.Contains("\"networkType\":1", await net.Task.WaitAsync(Wait));

            // The assert that follows has no wait, so the replay of the last device_net push
            // happens inside the registering call.
            string replayed = null;
            manager.RegisterTopicHandler(device.Sn, MessageTopic.device_net, false, (_, _, data) => replayed = Encoding.UTF8.GetString(data.Span), "test");
            Assert.Contains("\"networkType\":1", replayed);

            await standIn.DisposeAsync();
            standIn = null;
            var stale = true;
            for (var deadline = DateTime.UtcNow + Wait; stale && DateTime.UtcNow < deadline; await Task.Delay(100))
            {
                stale = false;
                manager.RegisterTopicHandler(device.Sn, MessageTopic.device_net, false, (_, _, _) => stale = true, "offline");
                manager.UnregisterTopicHandler(device.Sn, MessageTopic.device_net, "offline");
            }
            Assert.False(stale);
        }
        finally
        {
            // Handlers are removed by serial, topic and tag, so the "test" tag clears this test's
            // handlers in finally even after a failed assert.
            manager.UnregisterTopicHandler(device.Sn, MessageTopic.gps, "test");
            manager.UnregisterTopicHandler(device.Sn, MessageTopic.device_net, "test");
            // standIn is set to null once it has been disposed inside try, so it is disposed here
            // only if the test stopped before that point.
            if (standIn != null)
            {
                await standIn.DisposeAsync();
            }
        }
    }
}
