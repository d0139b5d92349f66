using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Play;

/// <summary>
/// 设备播放控制
/// </summary>
public interface IPlayRepository
{
    void GetSyncPlay(Action<ResultData<SyncPlay>> onResult);

    ResultData<SyncPlay> GetSyncPlay();

    ResultData<PlayVersion> GetPlayVersion();
}

public class PlayRepository : DeviceRepositoryBase, IPlayRepository
{
    public PlayRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void GetSyncPlay(Action<ResultData<SyncPlay>> onResult) => Post("play/syncplay/get", null, onResult);

    public ResultData<SyncPlay> GetSyncPlay() => PostSync<SyncPlay>("play/syncplay/get");

    public ResultData<PlayVersion> GetPlayVersion() => PostSync<PlayVersion>("play/version/get");
}
