using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device.RealTimeLog;
using Brireria.Tests.Device;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// Live log (RealTimeLogService): the device connects back to the PC's TcpServer and its log lines
/// come back as formatted entries for its SN.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class RealTimeLogServiceTests
{
    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port. It is released at once so the
    /// service can bind it.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task StartLogging_BringsTheDevicesLinesBackForItsSn_ThenStopAndClear()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var service = RealTimeLogService.Instance;
        int port = FreePort();
        var entries = new BlockingCollection<(string Id, RealTimeLogEntry Entry)>();
        service.SetDeviceModel(StandIn.Device(settings));
        service.SetLogReceivedCallback((id, entry) => entries.Add((id, entry)));
        try
        {
            // The server must exist before the device is told to connect. RegisterDevice ties the
            // SN to the address, so lines from that address come back under the SN.
            Assert.NotNull(service.CreateTcpServerForDevice(settings.Sn, "127.0.0.1", port));
            service.RegisterDevice(settings.Sn, "127.0.0.1");

            Assert.True((await StandIn.Call<ResultData<bool>>(cb => service.SendStartLogSocketCommand("127.0.0.1", port, cb))).Data);

            // Each TryTake waits up to StandIn.Wait. The TCP line is expected before the sensor
            // line.
            Assert.True(entries.TryTake(out var tcp, StandIn.Wait));
            Assert.True(entries.TryTake(out var sensor, StandIn.Wait));
            Assert.Equal((settings.Sn, LogType.TCP), (tcp.Id, tcp.Entry.Type));
            // EndsWith leaves unchecked whatever the formatting puts before the address, text and
            // bytes.
            Assert.EndsWith(" ip:127.0.0.1 接收指令   01 AB ", tcp.Entry.Message);
            Assert.Equal((settings.Sn, LogType.Sensor), (sensor.Id, sensor.Entry.Type));
            Assert.EndsWith(" sensor ready", sensor.Entry.Message);

            Assert.True((await StandIn.Call<ResultData<bool>>(cb => service.SendStopLogSocketCommand(cb))).IsSuccess);
            Assert.Null(standIn.State.Get("traffic/log"));
            Assert.True((await StandIn.Call<ResultData<bool>>(cb => service.SendClearLogCommand(cb))).IsSuccess);
            // Clearing leaves the stored log lines as an empty array.
            Assert.Empty(standIn.State.Get("traffic/logLines").AsArray());
        }
        finally
        {
            service.UnregisterDevice(settings.Sn);
        }

        Assert.False(service.IsPortUsedByThisSoftware(port));
    }
}
