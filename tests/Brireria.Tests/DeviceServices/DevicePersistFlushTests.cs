using System.Net.NetworkInformation;
using Brireria.Base.DB.DAL.DapperData;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.Core.Device.DAL.DBModel;
using Config;
using DeviceStandIn;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// Saving the device tree before exit: FlushPendingDevicePersistAsync returns only after the pending
/// write has landed, even when the delayed write already took it and waits on a busy database.
/// </summary>
[Collection(DataFolderCollection.Name)]
public sealed class DevicePersistFlushTests : IDisposable
{
    private readonly TempDataFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Flush_UnderAHeldWrite_ReturnsOnlyAfterTheDevicesGroupIsWritten()
    {
        await using var standIn = await StandInDevice.StartAsync(new StandInSettings());
        var service = new DeviceListService(() => Array.Empty<NetworkInterface>());
        await service.AddAppointIpDevices(new List<string> { "127.0.0.1" }).WaitAsync(StandIn.Wait);
        await service.FlushPendingDevicePersistAsync(StandIn.Wait);
        service.AddDeviceGroupModel(service.DeviceTreeModel, "Hall", GroupType.MainGroup, _ => { });
        var hall = (TreeGroupItemModel)service.DeviceTreeModel.Children.Single(x => x.IsGroup);

        using var held = SqliteDataBase.Open(CommonFolderHelper.DataBasePath);
        using (var begin = held.CreateCommand())
        {
            begin.CommandText = "BEGIN IMMEDIATE";
            begin.ExecuteNonQuery();
        }
        service.MoveDeviceToGroup(service.QueryTreeDevice(_ => true).Single(), hall);
        await Task.Delay(1000); // the delayed write (after 500 ms) has taken the device and waits on the held write
        var flush = service.FlushPendingDevicePersistAsync(StandIn.Wait);
        await Task.Delay(300);
        Assert.False(flush.IsCompleted);

        using (var commit = held.CreateCommand())
        {
            commit.CommandText = "COMMIT";
            commit.ExecuteNonQuery();
        }
        await flush;
        Assert.Equal(hall.Id, new DataAccessBase<DeviceEntity>().QueryBySql<DeviceEntity>("SELECT * FROM Device").Single().DeviceGroupId);
    }
}
