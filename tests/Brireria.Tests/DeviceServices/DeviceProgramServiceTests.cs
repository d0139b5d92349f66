using System.Text.Json.Nodes;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Program;
using Brireria.Core.Device.Program.Model;
using Brireria.Tests.Device;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The programs on a device (DeviceProgramService) and whether its playing program may be synced
/// (ProgramProtocolPlaybackResolver), against DeviceStandIn.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class DeviceProgramServiceTests
{
    /// <summary>
    /// The singleton keeps whatever device SetDeviceModel last gave it. Each test sets it first,
    /// and the shared collection keeps these tests from running in parallel with each other.
    /// </summary>
    private static readonly DeviceProgramService Service = DeviceProgramService.Instance;

    private static Dictionary<string, string> FirstPage => new() { ["page"] = "1", ["pageSize"] = "30" };

    [Fact]
    public async Task Programs_AreListedCountedAndDeleted()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        // Index 1 is the second program, p2. Giving it a relative thumbnail lets the list check
        // how that path is turned into a full URL.
        standIn.State.Set("program/programInfos/1/thumbnailUrl", JsonValue.Create("thumb/p2.png"));
        Service.SetDeviceModel(StandIn.Device(settings));

        var list = await StandIn.Call<ResultData<DevicePlayListData>>(cb => Service.GetDeviceProgramList(cb, FirstPage));
        Assert.Equal(["p1", "p2"], list.Data.programInfos.Select(x => x.id));
        // The relative path comes back joined to an https base made of the device address and port
        // 16674.
        Assert.Equal("https://127.0.0.1:16674/thumb/p2.png", list.Data.programInfos[1].thumbnailUrl);
        Assert.Equal(2, (await StandIn.Call<ResultData<ProgramCountInfo>>(cb => Service.GetDeviceProgramCounts(cb, new DeviceProgramCountRequest()))).Data.Total);

        // Delete removes only the listed id, so p1 must remain.
        await StandIn.Call<ResultData<object>>(cb => Service.Delete(new SolutionListData { Ids = ["p2"] }, cb));
        Assert.Equal(["p1"], (await StandIn.Call<ResultData<DevicePlayListData>>(cb => Service.GetDeviceProgramList(cb, FirstPage))).Data.programInfos.Select(x => x.id));
        // Deleting all media except what plays still leaves one program, so the remaining p1
        // counts as playing. DeleteAllMedia then removes it as well.
        await StandIn.Call<ResultData<object>>(Service.DeleteDeviceAllMediaNotContainPlay);
        Assert.Single((await StandIn.Call<ResultData<DevicePlayListData>>(cb => Service.GetDeviceProgramList(cb, FirstPage))).Data.programInfos);
        await StandIn.Call<ResultData<object>>(Service.DeleteAllMedia);
        Assert.Empty((await StandIn.Call<ResultData<DevicePlayListData>>(cb => Service.GetDeviceProgramList(cb, FirstPage))).Data.programInfos);
    }

    [Fact]
    public async Task PlayingProgram_MayBeSyncedByItsIdentifier_APausedOneMayNot()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var device = StandIn.Device(settings);

        // By default the resolver allows a full download named by the playing program's identifier
        // and display name.
        var playing = await ProgramProtocolPlaybackResolver.ResolveAsync(device);
        Assert.Equal((true, "standin-program-1", "Program 1", false), (playing.CanDownload, playing.Identifier, playing.ProgramDisplayName, playing.IsPartialUpdateOnly));
        Assert.Equal(1, (await Service.GetPlayState()).Data.statusCode);

        // Changing the first program's statusCode from 1 to 2 is enough to make the resolver
        // refuse.
        standIn.State.Set("program/programInfos/0/statusCode", JsonValue.Create(2));
        Assert.False((await ProgramProtocolPlaybackResolver.ResolveAsync(device)).CanDownload);
    }

    [Fact]
    public async Task NothingPlaying_MayBeSyncedOnlyThroughPartialUpdateFiles()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        // A statusCode of 0 on the first program leaves nothing playing.
        standIn.State.Set("program/programInfos/0/statusCode", JsonValue.Create(0));
        // Partial updates are only considered when the config has monitoring control and
        // compressed programs with partial update.
        var device = StandIn.Device(settings, new FunctionConfigInfo
        {
            Traffic = new TrafficConfig { Monitoring_Control = true },
            PlayManager = new PlayManagerConfig { ProgramCompress = true, ProgramCompressPartialUpdate = true },
        });

        // With no partial update files listed, nothing can be synced.
        Assert.False((await ProgramProtocolPlaybackResolver.ResolveAsync(device)).CanDownload);

        // Once one file name is listed, the download is allowed with no identifier and is marked
        // as a partial update only.
        standIn.State.Set("traffic/partialupdate/fileNames", JsonNode.Parse("""["part-1.zip"]"""));
        var partial = await ProgramProtocolPlaybackResolver.ResolveAsync(device);
        Assert.Equal((true, null, true), (partial.CanDownload, partial.Identifier, partial.IsPartialUpdateOnly));
    }
}
