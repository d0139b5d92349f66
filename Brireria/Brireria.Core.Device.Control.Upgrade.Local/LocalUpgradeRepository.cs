/*
 * Uploads an upgrade package file from a local path to the bound device through GatewayProtocol.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace Brireria.Core.Device.Control.Upgrade.Local;

/// <summary>
/// 本地升级：把升级包传到设备，设备收完后按 MD5 校验
/// </summary>
public class LocalUpgradeRepository : DeviceRepositoryBase
{
    public LocalUpgradeRepository(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    /// <summary>
    /// 传升级包，onProgress 报告已传与总字节数
    /// </summary>
    public Task<ResultData<object>> UploadPackageAsync(string localPath, string fileName, string md5, Action<long, long> onProgress)
    {
        // The file name and MD5 go as query parameters alongside the file read from localPath.
        var query = new Dictionary<string, string> { ["fileName"] = fileName, ["md5"] = md5 };
        // onProgress is handed directly to the upload call.
        return GatewayProtocol.Instance.UploadFileAsync<object>(_deviceModel, ApiRoot + "upgrade/file/upload", localPath, query, onProgress);
    }
}
