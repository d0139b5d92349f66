/*
 * Checks two rule sets that need no device. The first is whether a device model's function config
 * allows Wi-Fi sub-board detection, and how a detection result reads as "module present" or "not
 * installed". The second maps a numeric time-sync status to a GPS and a Lora resource key and an
 * error flag. The helpers are static and return plain values, so the tests call them directly.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Device;
using Brireria.Bll.Device.TimeSync;
using Xunit;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The Wi-Fi sub-board rules and the time-sync status mapping (part 003).
/// </summary>
public class DeviceRulesTests
{
    [Fact]
    public void WifiSubBoard_DetectionNeedsTheCapability_AndCode19MeansNotInstalled()
    {
        // Detection support hangs only on SFConfig.ConfigInfo.Network.WiFiModuleExist, which a
        // default DeviceModel does not set.
        var device = new DeviceModel { SFConfig = new SupportedFunctionConfig { ConfigInfo = new FunctionConfigInfo { Network = new NetworkFunctionConfig { WiFiModuleExist = true } } } };
        Assert.True(WifiSubBoardSupport.IsDetectionSupported(device));
        Assert.False(WifiSubBoardSupport.IsDetectionSupported(new DeviceModel()));

        Assert.True(WifiSubBoardSupport.IsModuleNotInstalledDetectionResult(true, 0, false));
        // With the first flag false, result code 19 reads as "not installed" while 1004 does not.
        Assert.True(WifiSubBoardSupport.IsModuleNotInstalledDetectionResult(false, 19, null));
        Assert.False(WifiSubBoardSupport.IsModuleNotInstalledDetectionResult(false, 1004, null));
        Assert.True(WifiSubBoardSupport.IsModulePresentDetectionResult(true, true));
        Assert.False(WifiSubBoardSupport.IsModulePresentDetectionResult(false, true));
    }

    /// <summary>
    /// Status 5 shows that the context matters. For Status it gives a GPS "not support sync" key
    /// but the generic sync error for Lora, while Description gives each side's error key.
    /// </summary>
    [Theory]
    [InlineData(1, TimeSyncDisplayContext.Status, "Time_GPS", "Time_Lora", false)]
    [InlineData(4, TimeSyncDisplayContext.Status, "Time_GPSModuleNotInstalled", "Time_LoraModuleNotInstalled", true)]
    [InlineData(5, TimeSyncDisplayContext.Status, "Time_GPSModuleNotSupportSync", "Time_SyncErr", true)]
    [InlineData(5, TimeSyncDisplayContext.Description, "Time_GPSError", "Time_LoraError", true)]
    [InlineData(2, TimeSyncDisplayContext.Status, "Time_SyncErr", "Time_SyncErr", true)]
    public void TimeSyncStatus_MapsToItsTextKeyAndColour(long status, TimeSyncDisplayContext context, string gpsKey, string loraKey, bool isError)
    {
        var gps = TimeSyncStatusMapper.ResolveGps(status, context);
        var lora = TimeSyncStatusMapper.ResolveLora(status, context);

        // In every row IsSuccess is the opposite of IsError.
        Assert.Equal((gpsKey, isError, !isError), (gps.ResourceKey, gps.IsError, gps.IsSuccess));
        Assert.Equal((loraKey, isError, !isError), (lora.ResourceKey, lora.IsError, lora.IsSuccess));
    }
}
