using brireria.Core.Device.Control.Log;
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Control.Play;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Control.JTTraffic;
using Brireria.Core.Device.Control.ScreenConfig;
using Brireria.Core.Device.Control.TbPublicSdk;
using Brireria.Core.Device.Control.Upgrade;
using Brireria.Core.Device.Control.Upgrade.Online;
using Brireria.Core.Device.Program;
using Brireria.Core.Device.WebSocketChannel;

namespace brireria.Core.Device;

/// <summary>
/// 一台设备的各控制仓库。设备为空时各仓库为空。
/// </summary>
public class DeviceControlRepositories
{
    public DeviceControlRepositories(DeviceModel deviceModel)
    {
        if (deviceModel == null)
        {
            return;
        }

        NetWorkRepository = new NetWorkRepository(deviceModel);
        ScreenConfigRepository = new ScreenConfigRepository(deviceModel);
        PlayRepository = new PlayRepository(deviceModel);
        JTRepository = new JTRepository(deviceModel);
        DeviceProgramRepository = new DeviceProgramRepository(deviceModel);
        TbPublicSdkCore = new TbPublicSdkCore(deviceModel);
        OtaUpgradeRespository = new OtaUpgradeRespository(deviceModel, false);
        OtaUpgradeRespositoryForOnlineOta = new OtaUpgradeRespository(deviceModel, true);
        DeviceLogRepository = new DeviceLogRepository(deviceModel);
        // 推送经同一设备的 WebSocket 到达
        WebSocketManager.Instance.AddDevice(deviceModel);
    }

    public INetWorkRepository NetWorkRepository { get; }

    public ScreenConfigRepository ScreenConfigRepository { get; }

    public IPlayRepository PlayRepository { get; }

    public IJTRepository JTRepository { get; }

    public IDeviceProgramRepository DeviceProgramRepository { get; }

    public ITbPublicSdkCore TbPublicSdkCore { get; }

    /// <summary>
    /// 本地升级
    /// </summary>
    public IUpgradeRepository OtaUpgradeRespository { get; }

    /// <summary>
    /// 在线 OTA 升级
    /// </summary>
    public IUpgradeRepository OtaUpgradeRespositoryForOnlineOta { get; }

    /// <summary>
    /// 操作与告警日志
    /// </summary>
    public DeviceLogRepository DeviceLogRepository { get; }
}
