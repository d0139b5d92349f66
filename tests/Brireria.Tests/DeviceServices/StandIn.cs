using brireria.Core.Device.Model.Device;
using Brireria.Base.Utils.Helper;
using DeviceStandIn;

namespace Brireria.Tests.DeviceServices;

/// <summary>
/// The program's model of a DeviceStandIn on 127.0.0.1, and a bounded wait for callback-style calls.
/// </summary>
internal static class StandIn
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    public static DeviceModel Device(StandInSettings settings, FunctionConfigInfo config = null) => new()
    {
        Sn = settings.Sn,
        ProductName = "T6",
        AliasName = "Stand-in",
        IpAddress = settings.Address,
        TerminalEntrancePortHttps = settings.HttpsPort,
        TerminalEntrancePortWebSocket = settings.WebSocketPort,
        Status = DeviceStatus.Online,
        SFConfig = new SupportedFunctionConfig { ConfigInfo = config ?? new FunctionConfigInfo() },
    };

    /// <summary>Runs a call that answers through a callback and waits for the answer.</summary>
    public static Task<T> Call<T>(Action<Action<T>> call) => TaskAsyncHelper.RunWithParamSync(call).WaitAsync(Wait);
}
