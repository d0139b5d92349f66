// Stand-in for an LED controller (a device): its address, ports, serial number and upgrade timings.
namespace DeviceStandIn;

public class StandInSettings
{
    /// <summary>Address the stand-in listens on: a loopback address.</summary>
    public string Address { get; set; } = "127.0.0.1";

    /// <summary>The device's HTTPS port (16674; older devices 16673).</summary>
    public int HttpsPort { get; set; } = 16674;

    /// <summary>The device's WebSocket port for pushes.</summary>
    public int WebSocketPort { get; set; } = 16675;

    public string Sn { get; set; } = "STANDIN00000001";

    /// <summary>Time of each upgrade step (a quarter of the download or install, and the wait before restarting), in ms.</summary>
    public int UpgradeStepMs { get; set; } = 1000;

    /// <summary>How long a restart takes, in ms.</summary>
    public int RestartMs { get; set; } = 5000;
}
