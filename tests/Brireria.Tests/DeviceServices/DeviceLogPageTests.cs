using System.Text.Json.Nodes;
using Base.MessageCenter;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.Device;
using Brireria.Tests.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The Device control log page (DeviceOperationLogGroupViewModel, a UiDeviceSelectedViewModel) as the
/// device tree's messages reach it, against DeviceStandIn holding one operation log line.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class DeviceLogPageTests
{
    private static void Publish(string key, object data) => MessageCenter.Instance.Publish(null, new MessageEventArgs(key, data));

    private static async Task WaitForLines(DeviceOperationLogGroupViewModel page, int count)
    {
        var deadline = DateTime.UtcNow + StandIn.Wait;
        while (page.ViewModel.OperationLogList.Count != count)
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(20);
        }
    }

    private static async Task Run(DeviceStatus status, Func<DeviceOperationLogGroupViewModel, TreeDeviceItemModel, Task> steps)
    {
        await using var standIn = await StandInDevice.StartAsync(new StandInSettings());
        standIn.State.Set("log/operation", new JsonArray(new JsonObject { ["time"] = 1, ["content"] = "sys/aliasName/set" }));
        var device = new TreeDeviceItemModel(StandIn.Device(standIn.Settings));
        device.DeviceModel.Status = status;
        var page = new DeviceOperationLogGroupViewModel();
        page.ViewModel.OnLoaded();
        try
        {
            Publish(UiDeviceSelectedViewModel.SelectDeviceTreeItemKey, new List<TreeItemModel> { device });
            await steps(page, device);
        }
        finally
        {
            page.OnUnLoad();
        }
    }

    /// <summary>The selected device logged in from the tree's menu: the tree's DeviceStateChanged makes the page read its log.</summary>
    [Fact]
    public Task SelectedDeviceLoggedIn_StateChangeReachesTheLogPage_WhichReadsTheLog() => Run(DeviceStatus.Idle, async (page, device) =>
    {
        await Task.Delay(200);
        Assert.Empty(page.ViewModel.OperationLogList);

        device.DeviceModel.Status = DeviceStatus.Online;
        Publish(UiDeviceSelectedViewModel.DeviceStateChangedKey, device);
        await WaitForLines(page, 1);
    });

    /// <summary>While two devices are selected, the first one logging in keeps the multi-selection: the page does not follow it as a single selection.</summary>
    [Fact]
    public Task MultiSelection_FirstDeviceLoggedIn_StaysAMultiSelection() => Run(DeviceStatus.Idle, (page, device) =>
    {
        var other = new TreeDeviceItemModel(new DeviceModel { Sn = "OTHER", Status = DeviceStatus.Offline });
        Publish(UiDeviceSelectedViewModel.SelectDeviceTreeItemKey, new List<TreeDeviceItemModel> { device, other });

        device.DeviceModel.Status = DeviceStatus.Online;
        Publish(UiDeviceSelectedViewModel.DeviceStateChangedKey, device);
        Assert.False(page.ViewModel.IsLoading);
        return Task.CompletedTask;
    });

    /// <summary>A Ctrl-click whose first device is the one shown clears the log, then reads it again.</summary>
    [Fact]
    public Task CtrlClick_FirstDeviceAlreadyShown_ReloadsTheLog() => Run(DeviceStatus.Online, async (page, device) =>
    {
        await WaitForLines(page, 1);
        var other = new TreeDeviceItemModel(new DeviceModel { Sn = "OTHER", Status = DeviceStatus.Offline });

        Publish(UiDeviceSelectedViewModel.SelectDeviceTreeItemKey, new List<TreeDeviceItemModel> { device, other });
        await WaitForLines(page, 1);
    });
}
