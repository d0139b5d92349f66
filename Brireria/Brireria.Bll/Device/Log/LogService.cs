/*
 * Keeps one shared device for the log view, taken from the device-tree selection.
 */
using Brireria.Base.Log;
using Brireria.Base.Utils.Models;
using Brireria.Bll.Model.Device;
using brireria.Core.Device.Model.Device;

namespace Brireria.Bll.Device.Log;

/// <summary>
/// 设备日志服务：其设备跟随设备树的选中项（选中分组或清空选中时为空）
/// </summary>
public class LogService : NormalSingleton<LogService>
{
    public DeviceModel DeviceModel { get; private set; }

    public void SetDeviceModel(TreeItemModel model)
    {
        // Selecting anything other than a device item, or clearing the selection with null, sets
        // DeviceModel to null.
        DeviceModel = (model as TreeDeviceItemModel)?.DeviceModel;
        NLogHelper.LogDebug(LogModuleType.Device, $"日志服务设备：{DeviceModel?.Sn ?? "无"}");
    }
}
