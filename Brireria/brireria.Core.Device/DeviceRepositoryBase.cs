using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;

namespace brireria.Core.Device;

/// <summary>
/// 设备仓库的基类：请求经 GatewayProtocol 发往本仓库的设备
/// </summary>
public abstract class DeviceRepositoryBase
{
    /// <summary>
    /// 设备终端接口的路径前缀
    /// </summary>
    protected const string ApiRoot = "/terminal/core/v1/";

    protected readonly DeviceModel _deviceModel;

    protected DeviceRepositoryBase(DeviceModel deviceModel)
    {
        _deviceModel = deviceModel;
    }

    protected void Post<T>(string path, object body, Action<ResultData<T>> onResult, Dictionary<string, string> query = null)
    {
        GatewayProtocol.Instance.PostAsync(onResult, _deviceModel, ApiRoot + path, body, query);
    }

    protected Task<ResultData<T>> PostTask<T>(string path, object body = null)
    {
        return GatewayProtocol.Instance.SendAsync<T>(_deviceModel, ApiRoot + path, body);
    }

    protected ResultData<T> PostSync<T>(string path, object body = null)
    {
        return PostTask<T>(path, body).GetAwaiter().GetResult();
    }
}
