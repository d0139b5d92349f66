/*
 * A singleton entry point for querying a device's partial-update files. SetDeviceModel must be
 * called first to bind a repository for that device. After that, each GetPartialUpdate call is
 * forwarded to the repository.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Core.Device.Control.JTTraffic;

namespace Brireria.Bll.JTTraffic;

/// <summary>
/// 节目局部更新：查询设备上的局部更新文件
/// </summary>
public class PartialUpdateService : NormalSingleton<PartialUpdateService>
{
    private IJTRepository? _jtRepository;

    /// <summary>
    /// 设置设备，之后的查询发往该设备
    /// </summary>
    public void SetDeviceModel(DeviceModel deviceModel)
    {
        // Each call replaces the repository, so later queries go to the most recently set device.
        _jtRepository = new DeviceControlRepositories(deviceModel).JTRepository;
    }

    public void GetPartialUpdate(Action<ResultData<PartialUpdateInfo>> onResult)
    {
        if (_jtRepository == null)
        {
            NLogHelper.LogWarn("PartialUpdateService: _jtRepository is null");
            // Without a device the callback still fires, with code -1, so callers get a result
            // either way.
            onResult?.Invoke(ResultData<PartialUpdateInfo>.Error(-1, "Repository未设置"));
            return;
        }

        _jtRepository.GetPartialUpdate(onResult);
    }
}
