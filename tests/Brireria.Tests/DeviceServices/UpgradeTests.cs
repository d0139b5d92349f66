using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device.Maintenance;
using Brireria.Bll.Device.Product;
using Brireria.Core.Device.Model.Upgrade;
using Brireria.Tests.Device;
using DeviceStandIn;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// Upgrading a device through the upgrade executer (part 003) against DeviceStandIn, which installs in
/// 100 ms steps and restarts in 300 ms. UpgradeService hands each state on to the view on the UI
/// dispatcher; that part is traced, not run here.
/// </summary>
[Collection(DeviceStandInTests.Name)]
public class UpgradeTests : IDisposable
{
    private readonly StandInSettings _settings = new() { UpgradeStepMs = 100, RestartMs = 300 };
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own package file, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _package = Path.Combine(Path.GetTempPath(), "brireria-upgrade-" + Guid.NewGuid().ToString("N") + ".zip");
    /// <summary>
    /// The executer calls back from its own threads, so the queue must be concurrent. Keeping the
    /// result next to the state lets tests match progress values.
    /// </summary>
    private readonly ConcurrentQueue<(UpgradeState State, BaseUpgradeResult Result)> _states = new();
    /// <summary>
    /// Without RunContinuationsAsynchronously, the awaiting test would resume inline on the
    /// executer's callback thread inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<UpgradeState> _end = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public UpgradeTests()
    {
        DeviceManager.Instance.ProbeInterval = TimeSpan.FromMilliseconds(50);
        AbsUpgradeExecuter.StatePollInterval = TimeSpan.FromMilliseconds(20);
        File.WriteAllBytes(_package, RandomNumberGenerator.GetBytes(300_000));
    }

    public void Dispose() => File.Delete(_package);

    /// <summary>
    /// TrySetResult ignores any terminal state after the first, so _end holds the first one. The
    /// queue still records later states.
    /// </summary>
    private void OnState(UpgradeState state, BaseUpgradeResult result)
    {
        _states.Enqueue((state, result));
        // Both success and failure count as complete here.
        if (state.IsUpgradeComplete())
        {
            _end.TrySetResult(state);
        }
    }

    /// <summary>
    /// Every device starts at H5V1.0.3, so a test can tell whether the upgrade replaced the version
    /// or kept it.
    /// </summary>
    private DeviceModel Device(FunctionConfigInfo config, bool autoLogin)
    {
        var device = StandIn.Device(_settings, config);
        device.AutoLogin = autoLogin;
        device.Version = new FirmwareVersionInfo { SystemVersion = "H5V1.0.3", TerminalMainVersion = "2.1.0" };
        return device;
    }

    /// <summary>
    /// Size is read from the file on disk at call time. The file name is built from the version,
    /// for example "H5V1.0.4.zip".
    /// </summary>
    private LocalUpgradeRequest LocalPackage(string version) => new()
    {
        LocalPath = _package,
        UpgradeFileName = version + ".zip",
        Version = version,
        Size = new FileInfo(_package).Length,
        IsSystemPackage = true,
    };

    /// <summary>
    /// Returns a snapshot of the states in the order they arrived, for IndexOf and last-element
    /// checks.
    /// </summary>
    private List<UpgradeState> States => _states.Select(x => x.State).ToList();

    [Fact]
    public async Task LocalPackage_IsSentInstalledAndRestarted_AndSucceedsWhenTheDeviceIsBackWithinASecond()
    {
        await using var standIn = await StandInDevice.StartAsync(_settings);
        var device = Device(new FunctionConfigInfo { UpgProgressForOffline = true }, autoLogin: false);

        // The MD5 is handed over as a running Task, not as a finished string.
        new UpgradeExecuter(device, Task.Run(() => Brireria.Base.Utils.Helper.FileManager.GetMD5WithFilePath(_package)))
            .OnUpgrade(LocalPackage("H5V1.0.4"), OnState);

        // WaitAsync throws if no terminal state arrives within StandIn.Wait, so a stalled upgrade
        // fails the test instead of hanging it.
        Assert.Equal(UpgradeState.UpgradeSuccessed, await _end.Task.WaitAsync(StandIn.Wait));
        Assert.Contains(_states, x => x is { State: UpgradeState.Transferring, Result: UpgradeProgress { Progress: 100 } });
        Assert.Contains(_states, x => x is { State: UpgradeState.Upgrading, Result: UpgradeProgress { Progress: 50 } });
        var states = States;
        Assert.True(states.IndexOf(UpgradeState.TransferCompleted) < states.IndexOf(UpgradeState.Restarting));
        Assert.Equal(UpgradeState.UpgradeSuccessed, states[^1]);
        Assert.Equal("H5V1.0.4", device.Version.SystemVersion);
        Assert.Equal("H5V1.0.4", (string)standIn.State.Get("sys/version/systemVersion"));
    }

    [Fact]
    public async Task OnlinePackage_TheDeviceAlreadyKnows_IsDownloadedByTheDevice_AndSucceeds()
    {
        await using var standIn = await StandInDevice.StartAsync(_settings);
        // The same package under another path: the file names match. Nothing listens on port 9.
        standIn.State.Set("upgrade/ota/version", JsonNode.Parse("""{ "version": "H5V1.0.5", "url": "https://127.0.0.1:9/cloud/H5V1.0.5.zip" }"""));
        var device = Device(new FunctionConfigInfo { UpgradeForOta = true }, autoLogin: true);
        var request = new OnlineUpgradeRequest
        {
            Url = "https://127.0.0.1:9/cdn/H5V1.0.5.zip?sign=1",
            LocalPath = _package + ".online",
            UpgradeFileName = "H5V1.0.5.zip",
            Version = "H5V1.0.5",
            IsSystemPackage = true,
        };

        // With UpgradeForOta on and a matching package already on the device, the device downloads
        // the package itself.
        new UpgradeExecuter(device).OnlineUpgrade(request, OnState);

        Assert.Equal(UpgradeState.UpgradeSuccessed, await _end.Task.WaitAsync(StandIn.Wait));
        Assert.Contains(_states, x => x is { State: UpgradeState.DeviceDownloading, Result: UpgradeProgress { Progress: 100 } });
        Assert.Contains(UpgradeState.OtaUpgrading, States);
        // No Transferring state means the PC never sent the file.
        Assert.DoesNotContain(UpgradeState.Transferring, States);
        Assert.Contains(UpgradeState.Restarting, States);
        Assert.Equal("H5V1.0.5", device.Version.SystemVersion);
    }

    /// <summary>
    /// UpgradeService.UpdateView takes this state to its failure branch (the text for the code, the
    /// slot freed); that branch lacked UpgradeFail (mended). It is traced, not run: UpdateView calls
    /// TaskAsyncHelper.ToUiDispatcher, whose signature names WPF's DispatcherPriority, and no WPF-free
    /// point lies between the executer's callback and the switch. The test stops at what the
    /// executer hands to it.
    /// </summary>
    [Fact]
    public async Task FailedInstall_ComesAsUpgradeFail_WithTheDevicesErrorCode()
    {
        await using var standIn = await StandInDevice.StartAsync(_settings);
        standIn.State.Set("upgrade/failCode", JsonValue.Create(1005));
        var device = Device(new FunctionConfigInfo { UpgProgressForOffline = true }, autoLogin: true);

        new UpgradeExecuter(device).OnUpgrade(LocalPackage("H5V1.0.4"), OnState);

        Assert.Equal(UpgradeState.UpgradeFail, await _end.Task.WaitAsync(StandIn.Wait));
        // The last recorded result must carry the device's code.
        var failed = Assert.IsType<UpgradeFailedResult>(_states.Last().Result);
        Assert.Equal(1005, failed.ErrorCode);
        Assert.Equal("H5V1.0.3", (string)standIn.State.Get("sys/version/systemVersion"));
    }
}
