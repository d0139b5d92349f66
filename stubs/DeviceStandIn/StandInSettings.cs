// Stand-in for an LED controller (a device): its address, ports and serial number.
namespace DeviceStandIn;

public class StandInSettings
{
    /// <summary>Address the stand-in listens on.</summary>
    public string Address { get; set; } = "127.0.0.1";

    /// <summary>The device's HTTPS port (16674; older devices 16673).</summary>
    public int HttpsPort { get; set; } = 16674;

    /// <summary>The device's WebSocket port for pushes.</summary>
    public int WebSocketPort { get; set; } = 16675;

    public string Sn { get; set; } = "STANDIN00000001";
}
