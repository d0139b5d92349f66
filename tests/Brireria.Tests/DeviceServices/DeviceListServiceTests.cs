using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.Control.ScreenConfig.Model;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The device tree (DeviceListService, part 005's service) against two stand-ins on 127.0.0.1 and
/// 127.0.0.2. The tree's adapter sweep gets no adapters, so only loopback is ever asked. Each test has
/// its own database and writes its services' pending devices before it goes.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class DeviceListServiceTests : IDisposable
{
    private static readonly string[] Sns = { "STANDIN00000001", "STANDIN00000002" };
    private readonly TempDataFolder _folder = new();
    private readonly List<DeviceListService> _services = new();

    private DeviceListService NewService()
    {
        // The adapter source returns none, so discovery reaches only the loopback addresses the
        // tests give it.
        _services.Add(new DeviceListService(() => Array.Empty<NetworkInterface>()));
        return _services[^1];
    }

    public void Dispose()
    {
        // Each service's flush may take up to StandIn.Wait, and all of them finish before the
        // folder holding their database is removed.
        Task.WaitAll(_services.Select(x => x.FlushPendingDevicePersistAsync(StandIn.Wait)).ToArray());
        _folder.Dispose();
    }

    private static Task<StandInDevice> StartAsync(int index) => StandInDevice.StartAsync(new StandInSettings { Address = "127.0.0." + (index + 1), Sn = Sns[index] });

    /// <summary>Search by IP range, add the found devices to the tree (logged in), then batch logout.</summary>
    [Fact]
    public async Task SearchByIpRange_FindsBothLoggedIn_AndBatchLogoutLeavesThemOnlineNotLoggedIn()
    {
        await using StandInDevice first = await StartAsync(0), second = await StartAsync(1);
        var found = new ConcurrentBag<DeviceModel>();
        await DeviceListService.StartSearchByIps("127.0.0.1", "127.0.0.3", found.Add).WaitAsync(StandIn.Wait);
        Assert.Equal(Sns, found.Select(x => x.Sn).Order());

        var service = NewService();
        await service.AddAppointIpDevices(found.Select(x => x.IpAddress).ToList()).WaitAsync(StandIn.Wait);
        var devices = service.QueryTreeDevice(_ => true).Select(x => x.DeviceModel).ToList();
        Assert.Equal(2, devices.Count);
        Assert.All(devices, x => Assert.True(x.Status == DeviceStatus.Online && x.IsRealScreenResolutionSupport()));
        Assert.All(new[] { first, second }, x => Assert.NotNull(x.State.Get("sys/token")));

        Assert.All(service.BatchLogout(devices), x => Assert.True(x.Success));
        // A new search refreshes status: the logged-out devices come back Idle, reachable but not
        // logged in, and their tokens are gone.
        await service.SearchDevicesAsync().WaitAsync(StandIn.Wait);
        Assert.All(devices, x => Assert.Equal(DeviceStatus.Idle, x.Status));
        Assert.All(new[] { first, second }, x => Assert.Null(x.State.Get("sys/token")));
    }

    [Fact]
    public async Task RealScreenResolution_IsSetAndReadBack()
    {
        await using var standIn = await StandInDevice.StartAsync(new StandInSettings());
        ScreenControlService.Instance.SetDeviceModel(StandIn.Device(standIn.Settings));

        var set = await StandIn.Call<ResultData<object>>(cb => ScreenControlService.Instance.SetRealScreenResolution(1280, 720, cb));
        var read = await StandIn.Call<ResultData<ScreenResolution>>(ScreenControlService.Instance.GetRealScreenResolution);

        Assert.True(set.IsSuccess);
        Assert.Equal((1280, 720, 3840), (read.Data.Width, read.Data.Height, read.Data.Bounds.MaxWidth));
    }

    /// <summary>A group holding a device comes back after a restart; then the offline device is deleted.</summary>
    [Fact]
    public async Task GroupWithDevice_SurvivesRestart_AndDeletingOfflineDevicesKeepsTheOnlineOne()
    {
        await using StandInDevice online = await StartAsync(0), offline = await StartAsync(1);
        var first = NewService();
        await first.AddAppointIpDevices(new List<string> { "127.0.0.1", "127.0.0.2" }).WaitAsync(StandIn.Wait);
        // The completion callback is ignored, and the new group is then found as the tree's only
        // group child.
        first.AddDeviceGroupModel(first.DeviceTreeModel, "Hall", GroupType.MainGroup, _ => { });
        var group = (TreeGroupItemModel)first.DeviceTreeModel.Children.Single(x => x.IsGroup);
        first.MoveDeviceToGroup(first.QueryTreeDevice(x => x.SN == Sns[0]).Single(), group);
        // Persisting is deferred, so the flush makes the group and the move reach the database
        // before the next service reads it.
        await first.FlushPendingDevicePersistAsync(StandIn.Wait);
        offline.State.IsRestarting = true;

        var restarted = NewService();
        // A fresh service on the same database plays the part of an application restart.
        await restarted.Init().WaitAsync(StandIn.Wait);
        var hall = Assert.Single(restarted.DeviceTreeModel.Children, x => x.IsGroup);
        Assert.Equal("Hall", hall.Name);
        Assert.Equal(Sns[0], Assert.Single(hall.Children).SN);
        Assert.Equal(DeviceStatus.Offline, restarted.QueryTreeDevice(x => x.SN == Sns[1]).Single().Status);

        // Removes the offline device from the whole tree; a third service then confirms that the
        // removal was persisted.
        restarted.RemoveOfflineDevicesInGroup(restarted.DeviceTreeModel);
        Assert.Equal(Sns[0], restarted.QueryTreeDevice(_ => true).Single().SN);
        var again = NewService();
        await again.Init().WaitAsync(StandIn.Wait);
        Assert.Equal(Sns[0], again.QueryTreeDevice(_ => true).Single().SN);
    }

    [Fact]
    public async Task Group_RenamedAndSubGroupDissolved_KeepsItsDevicesAfterRestart()
    {
        await using var standIn = await StartAsync(0);
        var service = NewService();
        await service.AddAppointIpDevices(new List<string> { "127.0.0.1" }).WaitAsync(StandIn.Wait);
        service.AddDeviceGroupModel(service.DeviceTreeModel, "Hall", GroupType.MainGroup, _ => { });
        var hall = (TreeGroupItemModel)service.DeviceTreeModel.Children[0];
        // Stage is created under Hall, and the only device is then moved into it.
        service.AddDeviceGroupModel(hall, "Stage", GroupType.SubGroup, _ => { });
        var stage = (TreeGroupItemModel)hall.Children[0];
        service.MoveDeviceToGroup(service.QueryTreeDevice(_ => true).Single(), stage);
        await service.FlushPendingDevicePersistAsync(StandIn.Wait);

        service.RenameDeviceGroup(hall, "Lobby");
        // After the rename and the removal of Stage, the reloaded tree holds the device directly
        // under Lobby.
        service.RemoveDeviceGroupModel(stage.Id, _ => { });
        await service.FlushPendingDevicePersistAsync(StandIn.Wait);

        var restarted = NewService();
        await restarted.Init().WaitAsync(StandIn.Wait);
        var lobby = Assert.Single(restarted.DeviceTreeModel.Children, x => x.IsGroup);
        Assert.Equal("Lobby", lobby.Name);
        Assert.Equal(Sns[0], Assert.Single(lobby.Children).SN);
    }

    /// <summary>A device with a password the PC doesn't know: batch login, then batch password and rename.</summary>
    [Fact]
    public async Task BatchLogin_ThenBatchPasswordAndRename_ActOnTheDevice()
    {
        await using var standIn = await StartAsync(0);
        // The service doesn't know this password, so the added device stays Idle instead of
        // Online.
        standIn.State.Set("sys/password", "old");
        var service = NewService();
        await service.AddAppointIpDevices(new List<string> { "127.0.0.1" }).WaitAsync(StandIn.Wait);
        var devices = service.QueryTreeDevice(_ => true).Select(x => x.DeviceModel).ToList();
        Assert.Equal(DeviceStatus.Idle, devices[0].Status);

        // Each batch returns one result per device. The steps run in order: log in with the
        // device's password, change it from old to new, then rename.
        Assert.True(service.BatchLogin(devices, "old").Single().Success);
        Assert.True(service.BatchChangePassword(devices, "old", "new").Single().Success);
        Assert.True(service.BatchRename(new() { (devices[0], "Hall") }).Single().Success);

        Assert.Equal((DeviceStatus.Online, "new", "new", "Hall"), (devices[0].Status, devices[0].Password, (string)standIn.State.Get("sys/password"), (string)standIn.State.Get("sys/aliasName")));
    }
}
