using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace Brireria.Core.Device.Control.JTTraffic;

/// <summary>
/// Jt 设备的控制命令
/// </summary>
public interface IJTRepository
{
    /// <summary>
    /// 让设备把实时日志发到 serverIp:serverPort 的 TCP 服务
    /// </summary>
    void SendStartLogSocketCommand(string serverIp, int serverPort, Action<ResultData<bool>> onResult);

    /// <summary>
    /// 让设备停止发送实时日志
    /// </summary>
    void SendStopLogSocketCommand(Action<ResultData<bool>> onResult);
}

public class JTRepository : DeviceRepositoryBase, IJTRepository
{
    public JTRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void SendStartLogSocketCommand(string serverIp, int serverPort, Action<ResultData<bool>> onResult)
        => Post("traffic/log/start", new { serverIp, serverPort }, onResult);

    public void SendStopLogSocketCommand(Action<ResultData<bool>> onResult) => Post("traffic/log/stop", null, onResult);
}
