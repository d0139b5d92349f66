/*
 * Declares and implements device playback requests in three call styles: callback-based Post,
 * blocking PostSync and Task-returning PostTask. Each request goes to a fixed play/ path. Sync
 * play status exists in both callback and blocking form on the same path. Start, pause and resume
 * send only the program identifier.
 */
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;

namespace brireria.Core.Device.Control.Play;

/// <summary>
/// 设备播放控制
/// </summary>
public interface IPlayRepository
{
    void GetSyncPlay(Action<ResultData<SyncPlay>> onResult);

    /// <summary>
    /// This overload takes no callback. It uses the same path as the callback version and blocks
    /// until the result returns.
    /// </summary>
    ResultData<SyncPlay> GetSyncPlay();

    /// <summary>
    /// Blocks the caller and returns the player version string in the payload.
    /// </summary>
    ResultData<PlayVersion> GetPlayVersion();

    /// <summary>
    /// 折叠屏配置
    /// </summary>
    Task<ResultData<FoldScreenConfig>> GetFoldScreenConfigAsync();

    Task<ResultData<FoldScreenConfig>> SetFoldScreenConfigAsync(FoldScreenConfig config);

    /// <summary>
    /// 按节目标识播放、暂停、恢复
    /// </summary>
    void StartPlay(string identifier, Action<ResultData<object>> onResult);

    void PausePlay(string identifier, Action<ResultData<object>> onResult);

    void ResumePlay(string identifier, Action<ResultData<object>> onResult);
}

public class PlayRepository : DeviceRepositoryBase, IPlayRepository
{
    public PlayRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public void GetSyncPlay(Action<ResultData<SyncPlay>> onResult) => Post("play/syncplay/get", null, onResult);

    public ResultData<SyncPlay> GetSyncPlay() => PostSync<SyncPlay>("play/syncplay/get");

    public ResultData<PlayVersion> GetPlayVersion() => PostSync<PlayVersion>("play/version/get");

    /// <summary>
    /// The get request has no body. Its Task completes with the device's current fold mode and I/O
    /// monitoring flag.
    /// </summary>
    public Task<ResultData<FoldScreenConfig>> GetFoldScreenConfigAsync() => PostTask<FoldScreenConfig>("play/foldscreen/get");

    /// <summary>
    /// Sends the whole FoldScreenConfig and completes with the FoldScreenConfig payload from the
    /// reply.
    /// </summary>
    public Task<ResultData<FoldScreenConfig>> SetFoldScreenConfigAsync(FoldScreenConfig config) => PostTask<FoldScreenConfig>("play/foldscreen/set", config);

    /// <summary>
    /// The identifier is wrapped in an anonymous object with a single property named identifier.
    /// </summary>
    public void StartPlay(string identifier, Action<ResultData<object>> onResult) => Post("play/start", new { identifier }, onResult);

    public void PausePlay(string identifier, Action<ResultData<object>> onResult) => Post("play/pause", new { identifier }, onResult);

    public void ResumePlay(string identifier, Action<ResultData<object>> onResult) => Post("play/resume", new { identifier }, onResult);
}
