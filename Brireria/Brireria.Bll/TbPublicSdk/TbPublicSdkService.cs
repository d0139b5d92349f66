/*
 * Exposes start, stop and query of a device's TB SDK configuration. Each call passes its device,
 * config and cancellation token straight to the injected ITbPublicSdkCore and returns that task
 * unchanged. The service adds no state and no checks of its own.
 */
using Brireria.Core.Device.Control.TbPublicSdk;
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Model.TbPublicSdk;
using System.Threading;
using System.Threading.Tasks;

namespace Brireria.Bll.TbPublicSdk;

/// <summary>
/// [BLL接口] TB公版SDK服务
/// </summary>
public sealed class TbPublicSdkService : ITbPublicSdkService
{
    private readonly ITbPublicSdkCore _core;

    public TbPublicSdkService(ITbPublicSdkCore core)
    {
        // The core is stored as given. TbPublicSdkServiceFactory supplies the one from the
        // device's control repositories.
        _core = core;
    }

    /// <inheritdoc />
    public Task<ResultData<TbPublicSdkConfig>> StartAsync(
        DeviceModel device,
        TbPublicSdkConfig config,
        CancellationToken cancellationToken = default)
    {
        return _core.StartAsync(device, config, cancellationToken);
    }

    /// <inheritdoc />
    public Task<ResultData<TbPublicSdkConfig>> StopAsync(
        DeviceModel device,
        CancellationToken cancellationToken = default)
    {
        return _core.StopAsync(device, cancellationToken);
    }

    /// <inheritdoc />
    public Task<ResultData<TbPublicSdkConfig>> GetAsync(
        DeviceModel device,
        CancellationToken cancellationToken = default)
    {
        return _core.GetAsync(device, cancellationToken);
    }
}
