using brireria.Core.Device;
using brireria.Core.Device.Control.PlayControl.Model;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;

namespace Brireria.Bll.Device.Control;

/// <summary>
/// 设备播放控制
/// </summary>
public class PlayControlService : NormalSingleton<PlayControlService>
{
    /// <summary>
    /// 读取设备的折叠屏配置，超时抛出 TimeoutException
    /// </summary>
    public async Task<ResultData<FoldScreenConfig>> GetFoldScreenConfigAsync(DeviceModel device, TimeSpan timeout)
    {
        var playRepository = new DeviceControlRepositories(device).PlayRepository;
        if (playRepository == null)
        {
            NLogHelper.LogWarn(LogModuleType.BllFold, "GetFoldScreenConfigAsync device is null");
            return ResultData<FoldScreenConfig>.Error(-1, "device is null");
        }

        return await playRepository.GetFoldScreenConfigAsync().WaitAsync(timeout).ConfigureAwait(false);
    }
}
