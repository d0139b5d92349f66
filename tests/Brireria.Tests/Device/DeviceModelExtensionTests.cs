/*
 * Exercises DeviceModelExtension's rules on DeviceModel objects built in memory, with no device or
 * network involved. Device builds a model whose HTTPS port is DeviceModel's constant, with an
 * optional firmware version and function config. Config fills in the config sections that the
 * capability checks read. Each test then varies product names, versions, config flags, ports or
 * keys and asserts the extension's result, so that each assert pins one edge of one rule.
 */
using brireria.Core.Device.Model.Auth;
using brireria.Core.Device.Model.Device;
using Xunit;

namespace Brireria.Tests.Device;

/// <summary>
/// Device capability and family checks (DeviceModelExtension), one test per rule family.
/// </summary>
public class DeviceModelExtensionTests
{
    /// <summary>
    /// A null version or config leaves Version or SFConfig null, which is how these tests model an
    /// unknown firmware or unknown capabilities.
    /// </summary>
    private static DeviceModel Device(string productName, string version = null, FunctionConfigInfo config = null) => new()
    {
        Sn = "SN0001",
        ProductName = productName,
        TerminalEntrancePortHttps = DeviceModel.TERMINALENTRANCEPORTHTTPS,
        Version = version == null ? null : new FirmwareVersionInfo { SystemVersionName = version },
        SFConfig = config == null ? null : new SupportedFunctionConfig { ConfigInfo = config },
    };

    /// <summary>
    /// PlayManager and Network are set to empty objects so that tests can later set their flags
    /// through this same instance.
    /// </summary>
    private static FunctionConfigInfo Config(bool protocolDebugging = false) => new()
    {
        PlayManager = new PlayManagerConfig(),
        Traffic = new TrafficConfig { Protocol_Debugging = protocolDebugging },
        Network = new NetworkFunctionConfig(),
    };

    [Fact]
    public void DeviceFamilies_AreToldByProductNameAndCapabilities()
    {
        Assert.True(Device("TV100").IsTuDevice());
        Assert.True(Device("X9", config: new FunctionConfigInfo { TU_PRODUCT = true }).IsTuDevice());
        // Jt: the protocol-debugging capability, or a JT product name while capabilities are unknown
        Assert.True(Device("Z1", config: Config(protocolDebugging: true)).IsJtDevice());
        Assert.True(Device("JT200").IsJtDevice());
        // Once a config is known, the JT name alone no longer counts: without protocol debugging
        // the device is not Jt.
        Assert.False(Device("JT200", config: Config()).IsJtDevice());
        Assert.True(Device("T6").IsTbDevice());
        Assert.True(Device("AD10").IsTbDevice());
        // Names of other families are kept out: TU20 and JT200 are not Tb, while T6 and AD10 are.
        Assert.False(Device("TU20").IsTbDevice());
        Assert.False(Device("JT200").IsTbDevice());
    }

    [Fact]
    public void IsSupport_NeedsTheDevicePortAndAVersionAboveTheFamilysFloor()
    {
        // Each family has its own floor, and each pair of asserts sits on it: TU passes at 1.6.1
        // and fails at 1.6.0, Jt passes at 1.16.0 and fails at 1.15.0, and Tb passes at 4.7.5 and
        // fails at 4.7.4.
        Assert.True(Device("TU20", "1.6.1").IsSupport());
        Assert.False(Device("TU20", "1.6.0").IsSupport());
        Assert.True(Device("J1", "1.16.0", Config(protocolDebugging: true)).IsSupport());
        Assert.False(Device("J1", "1.15.0", Config(protocolDebugging: true)).IsSupport());
        Assert.True(Device("T6", "4.7.5").IsSupport());
        Assert.False(Device("T6", "4.7.4").IsSupport());
        // X1 matches none of these families, so any version passes, but a missing version fails.
        Assert.True(Device("X1", "0.0.1").IsSupport());
        Assert.False(Device("X1").IsSupport());

        // A high version still fails once the HTTPS port is 16673 rather than the constant that
        // Device set.
        var oldPort = Device("TU20", "9.9.9");
        oldPort.TerminalEntrancePortHttps = 16673;
        Assert.False(oldPort.IsSupport());
    }

    [Fact]
    public void CapabilityFlags_FollowTheDevicesFunctionConfig()
    {
        // The device holds this same config instance, so the changes below reach the getters
        // without rebuilding the model.
        var config = Config();
        var device = Device("T6", "4.8.0", config);
        Assert.False(device.GetIsSupportFourGLog());
        Assert.False(device.GetIsSupportPlayLog());
        Assert.False(device.GetIsSupportProgramCompressPartialUpdate());

        config.Network.Log4GModule = true;
        config.Playlog = true;
        config.PlayManager.ProgramCompressPartialUpdate = true;
        Assert.True(device.GetIsSupportFourGLog());
        Assert.True(device.GetIsSupportPlayLog());
        // partial update also needs the download protocol
        Assert.False(device.GetIsSupportProgramCompressPartialUpdate());
        config.PlayManager.ProgramCompress = true;
        Assert.True(device.GetIsSupportProgramCompressPartialUpdate());

        // play log also needs a supported firmware
        device.Version.SystemVersionName = "4.7.0";
        Assert.False(device.GetIsSupportPlayLog());

        // With no config at all, the 4G log flag is false.
        Assert.False(Device("T6").GetIsSupportFourGLog());
        Assert.True(Device("T6", config: new FunctionConfigInfo { Traffic = new TrafficConfig { Monitoring_Control = true } }).GetIsSupportMonitoringControl());
        // Screen-config support is decided from ModelId alone: 38444 is refused and 1 is accepted.
        Assert.False(new DeviceModel { ModelId = 38444 }.IsSupportScreenConfigFromModelId());
        Assert.True(new DeviceModel { ModelId = 1 }.IsSupportScreenConfigFromModelId());
    }

    [Fact]
    public void HttpsPortImageUrlAndCertificateRule_KeepToTheDevicePorts()
    {
        var device = new DeviceModel { IpAddress = "10.1.2.3" };
        Assert.Equal(16673, device.GetTerminalHttpsPort());
        Assert.Equal("https://10.1.2.3:16673/thumb/a.jpg", device.GetImageUrl("thumb/a.jpg"));
        device.TerminalEntrancePortHttps = 16674;
        Assert.Equal("https://10.1.2.3:16674/thumb/a.jpg", device.GetImageUrl("thumb/a.jpg"));

        // Trust is decided by host and port: both device ports pass, a public host on the default
        // port or on another port does not, and a null Uri is refused.
        Assert.True(DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(new Uri("https://10.1.2.3:16674/x")));
        Assert.True(DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(new Uri("https://10.1.2.3:16673/x")));
        Assert.False(DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(new Uri("https://example.com/x")));
        Assert.False(DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(new Uri("https://example.com:8443/x")));
        Assert.False(DeviceModelExtension.ShouldTrustDeviceHttpsCertificate(null));
    }

    [Fact]
    public void FtpPassword_IsTheLastEightOfTheSnPaddedAndTheKey()
    {
        // Worked example: Sn "ABCDEFGHIJ" keeps its last eight characters, "CDEFGHIJ", then "@"
        // and the key. Sn "123" is left-padded with zeros to "00000123". With no key the result is
        // null.
        Assert.Equal("CDEFGHIJ@k1", new DeviceModel { Sn = "ABCDEFGHIJ", Key = "k1" }.GetFtpPassword());
        Assert.Equal("00000123@k1", new DeviceModel { Sn = "123", Key = "k1" }.GetFtpPassword());
        Assert.Null(new DeviceModel { Sn = "ABCDEFGHIJ" }.GetFtpPassword());
    }

    [Fact]
    public void Copy_CarriesEverySettableProperty()
    {
        var source = new DeviceModel();
        // Every writable public property gets its own sample value, so a property that Copy leaves
        // out shows up as a failed assert carrying that property's name.
        var properties = typeof(DeviceModel).GetProperties().Where(p => p.CanWrite).ToList();
        int n = 1;
        foreach (var property in properties)
        {
            // n increases once per property whatever its type, so strings and ints differ from one
            // property to the next, for example "v1", 2 and "v3".
            property.SetValue(source, SampleValue(property.PropertyType, n++));
        }

        var copy = source.Copy();
        Assert.NotSame(source, copy);
        foreach (var property in properties)
        {
            // Equals compares strings, ints, bools, DateTimes and enums by value. Other types are
            // compared by reference unless they override Equals, so such a property passes only if
            // Copy keeps the same instance or the type defines value equality.
            Assert.True(Equals(property.GetValue(source), property.GetValue(copy)), property.Name);
        }
    }

    /// <summary>
    /// Enums take their last declared value. Any other type gets an instance from
    /// Activator.CreateInstance, which throws for a reference type that has no parameterless
    /// constructor.
    /// </summary>
    private static object SampleValue(Type type, int n) => type switch
    {
        _ when type == typeof(string) => "v" + n,
        _ when type == typeof(int) => n,
        _ when type == typeof(bool) => true,
        _ when type == typeof(DateTime) => new DateTime(2020, 1, 1).AddDays(n),
        _ when type.IsEnum => Enum.GetValues(type).Cast<object>().Last(),
        _ => Activator.CreateInstance(type),
    };
}
