/*
 * An async contract for starting, stopping and querying the TB public SDK on one device. Each call
 * yields a ResultData of TbPublicSdkConfig and takes an optional cancellation token.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;

namespace Brireria.Bll.TbPublicSdk;

/// <summary>
/// [BLL接口] TB公版SDK服务：开启、关闭与查询设备上的 TB 公版 SDK
/// </summary>
public interface ITbPublicSdkService
{
    Task<ResultData<TbPublicSdkConfig>> StartAsync(DeviceModel device, TbPublicSdkConfig config, CancellationToken cancellationToken = default);

    Task<ResultData<TbPublicSdkConfig>> StopAsync(DeviceModel device, CancellationToken cancellationToken = default);

    Task<ResultData<TbPublicSdkConfig>> GetAsync(DeviceModel device, CancellationToken cancellationToken = default);
}
