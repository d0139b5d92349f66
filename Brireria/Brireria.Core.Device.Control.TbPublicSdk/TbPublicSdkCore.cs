/*
 * Starts, stops and queries the TB public SDK on a device. All three methods go through Send,
 * which posts ApiRoot plus a path via the shared GatewayProtocol instance and returns the device's
 * SDK config. Unlike the callback-based Post repositories, these calls can be awaited and
 * cancelled.
 */
using brireria.Core.Device;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using brireria.Core.Device.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.Core.Device.Control.TbPublicSdk;

/// <summary>
/// TB 公版 SDK 的开启、关闭与查询
/// </summary>
public interface ITbPublicSdkCore
{
    Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken = default);

    Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken = default);

    Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken = default);
}

public class TbPublicSdkCore : DeviceRepositoryBase, ITbPublicSdkCore
{
    public TbPublicSdkCore(DeviceModel deviceModel) : base(deviceModel)
    {
    }

    public Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken = default)
        => Send(device, "tbsdk/start", config, cancellationToken);

    /// <summary>
    /// Stop and Get send a null body, while Start sends the config.
    /// </summary>
    public Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken = default)
        => Send(device, "tbsdk/stop", null, cancellationToken);

    public Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken = default)
        => Send(device, "tbsdk/get", null, cancellationToken);

    private Task<ResultData<TbPublicSdkConfig>> Send(DeviceModel device, string path, object body, CancellationToken cancellationToken)
    {
        // A null device falls back to the device given at construction. The token reaches only
        // WaitAsync and not SendAsync, so cancelling ends the wait but does not pass the token to
        // the send.
        return GatewayProtocol.Instance.SendAsync<TbPublicSdkConfig>(device ?? _deviceModel, ApiRoot + path, body).WaitAsync(cancellationToken);
    }
}
