using System.Text.Json.Nodes;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Program;
using Brireria.Bll.TbPublicSdk;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Tests.Device;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The fold mode read from the device and given to a new program, and the TB public SDK, against
/// DeviceStandIn.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class FoldScreenAndTbSdkTests
{
    /// <summary>
    /// This is the bound on each fold-screen call.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private static FunctionConfigInfo FoldScreen(bool isSupport) => new()
    {
        PlayManager = new PlayManagerConfig { FoldScreen = new FoldScreenFunctionConfig { IsSupport = isSupport } },
    };

    [Fact]
    public async Task FoldMode_IsReadFromTheDevice_AndGivenToANewProgramWhenSupported()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        // The enum's number is stored, because the device state holds the mode as an integer.
        standIn.State.Set("play/foldscreen/foldSpecialMode", JsonValue.Create((int)FoldEditMode.ThreeFold));
        var device = StandIn.Device(settings, FoldScreen(true));

        // The raw mode read back is 2, which the test expects to be ThreeFold's number.
        Assert.Equal(2, (await PlayControlService.Instance.GetFoldScreenConfigAsync(device, Timeout)).Data.FoldSpecialMode);
        Assert.Equal((int)FoldEditMode.ThreeFold, await FoldScreenProgramBootstrap.ResolveFoldEditModeForNewProgramAsync(device, PlayControlService.Instance, Timeout));
        Assert.Equal((int)FoldEditMode.NotFold, await FoldScreenProgramBootstrap.ResolveFoldEditModeForNewProgramAsync(StandIn.Device(settings, FoldScreen(false)), PlayControlService.Instance, Timeout));

        // A mode the program doesn't know is a single screen.
        standIn.State.Set("play/foldscreen/foldSpecialMode", JsonValue.Create(7));
        Assert.Equal((int)FoldEditMode.NotFold, await FoldScreenProgramBootstrap.ResolveFoldEditModeForNewProgramAsync(device, PlayControlService.Instance, Timeout));
    }

    [Fact]
    public async Task TbPublicSdk_StartGetAndStop_PassThroughToTheDevice()
    {
        var settings = new StandInSettings();
        await using var standIn = await StandInDevice.StartAsync(settings);
        var device = StandIn.Device(settings);
        var service = TbPublicSdkServiceFactory.Create(device);

        // Port 10086 is just a value to read back.
        var started = await service.StartAsync(device, new TbPublicSdkConfig { Port = 10086 });
        Assert.True(started.Data.Enable);
        var read = await service.GetAsync(device);
        Assert.Equal((true, 10086), (read.Data.Enable, read.Data.Port));
        // The stop reply says disabled, and the later Get shows the device's stored state changed
        // too.
        Assert.False((await service.StopAsync(device)).Data.Enable);
        Assert.False((await service.GetAsync(device)).Data.Enable);
    }
}
