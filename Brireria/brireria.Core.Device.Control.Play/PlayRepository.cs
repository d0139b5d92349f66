using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Play;

/// <summary>
/// 设备播放控制（占位：只有节目服务调用的成员；设备通信层进入构建时由它取代）
/// </summary>
public interface IPlayRepository
{
    void GetSyncPlay(Action<ResultData<SyncPlay>> onResult);
}
