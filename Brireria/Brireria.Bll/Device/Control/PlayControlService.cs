using brireria.Core.Device;
using brireria.Core.Device.Control.Play;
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
    /// This is null until SetDeviceModel is called. Requests always go to the device set last.
    /// </summary>
    private IPlayRepository _playRepository;

    /// <summary>
    /// 当前控制的设备，由 SetDeviceModel 设置
    /// </summary>
    public DeviceModel DeviceModel { get; private set; }

    public void SetDeviceModel(DeviceModel deviceModel)
    {
        NLogHelper.LogInfo("PlayControlService 设置设备：" + deviceModel?.Sn);
        DeviceModel = deviceModel;
        // The repository is replaced on every call, so requests after this go to the new device.
        _playRepository = new DeviceControlRepositories(deviceModel).PlayRepository;
    }

    public void StartPlay(Action<ResultData<object>> onResult, string identifier) => Send(onResult, identifier, (r, cb) => r.StartPlay(identifier, cb));

    public void PausePlay(Action<ResultData<object>> onResult, string identifier) => Send(onResult, identifier, (r, cb) => r.PausePlay(identifier, cb));

    public void ResumePlay(Action<ResultData<object>> onResult, string identifier) => Send(onResult, identifier, (r, cb) => r.ResumePlay(identifier, cb));

    private void Send(Action<ResultData<object>> onResult, string identifier, Action<IPlayRepository, Action<ResultData<object>>> send)
    {
        // Without a device the callback is still invoked once, synchronously, with code -1.
        // Callers always get a result.
        if (_playRepository == null)
        {
            NLogHelper.LogWarn(LogModuleType.Device, "PlayControlService device is null, identifier=" + identifier);
            onResult?.Invoke(ResultData<object>.Error(-1, "device is null"));
            return;
        }

        send(_playRepository, onResult);
    }

    /// <summary>
    /// 读取当前设备的折叠屏配置
    /// </summary>
    public Task<ResultData<FoldScreenConfig>> GetFoldScreenConfigAsync() =>
        _playRepository?.GetFoldScreenConfigAsync() ?? Task.FromResult(ResultData<FoldScreenConfig>.Error(-1, "device is null"));

    /// <summary>
    /// 下发折叠屏配置到当前设备
    /// </summary>
    public Task<ResultData<FoldScreenConfig>> SetFoldScreenConfigAsync(FoldScreenConfig config) =>
        _playRepository?.SetFoldScreenConfigAsync(config) ?? Task.FromResult(ResultData<FoldScreenConfig>.Error(-1, "device is null"));

    /// <summary>
    /// 设备配置转为面板设置：未知的折叠方式视为关闭，关闭时不监测 I/O
    /// </summary>
    public static FoldScreenUiState MapFoldScreenFromDevice(FoldScreenConfig config)
    {
        // Enum.IsDefined checks the raw int, so any mode value outside FoldWay shows as Close.
        // MonitorIo is forced off when the mode is Close.
        var way = Enum.IsDefined(typeof(FoldWay), config.FoldSpecialMode) ? (FoldWay)config.FoldSpecialMode : FoldWay.Close;
        return new FoldScreenUiState { FoldWay = way, MonitorIo = way != FoldWay.Close && config.MonitorIo };
    }

    /// <summary>
    /// 面板设置转为下发的配置
    /// </summary>
    public static FoldScreenConfig BuildFoldScreenSetRequest(FoldScreenUiState state, FoldScreenConfig baseline) =>
        new FoldScreenConfig { FoldSpecialMode = (int)state.FoldWay, MonitorIo = state.FoldWay != FoldWay.Close && state.MonitorIo };

    /// <summary>
    /// 面板设置与最近一次读取或下发的配置不同；尚无配置时不可下发
    /// </summary>
    public static bool IsFoldScreenDirty(FoldScreenConfig baseline, FoldScreenUiState state)
    {
        // A null baseline means nothing has been read yet. Reporting not dirty keeps the panel
        // from sending anything.
        if (baseline == null || state == null)
        {
            return false;
        }

        // The comparison uses the normalised baseline, so normalisation alone is not a change. For
        // example, baseline mode 99 with MonitorIo true maps to Close/false, which equals a state
        // of Close/false.
        var current = MapFoldScreenFromDevice(baseline);
        return current.FoldWay != state.FoldWay || current.MonitorIo != state.MonitorIo;
    }

    /// <summary>
    /// 读取设备的折叠屏配置，超时抛出 TimeoutException
    /// </summary>
    public async Task<ResultData<FoldScreenConfig>> GetFoldScreenConfigAsync(DeviceModel device, TimeSpan timeout)
    {
        // This builds a repository for the given device and does not depend on the device set by
        // SetDeviceModel.
        var playRepository = new DeviceControlRepositories(device).PlayRepository;
        if (playRepository == null)
        {
            NLogHelper.LogWarn(LogModuleType.BllFold, "GetFoldScreenConfigAsync device is null");
            return ResultData<FoldScreenConfig>.Error(-1, "device is null");
        }

        // WaitAsync throws TimeoutException after the timeout. The device request itself is not
        // cancelled.
        return await playRepository.GetFoldScreenConfigAsync().WaitAsync(timeout).ConfigureAwait(false);
    }
}
