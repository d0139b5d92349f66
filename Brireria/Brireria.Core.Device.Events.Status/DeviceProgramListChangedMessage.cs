/*
 * A message that names a device by serial and lists the program identifiers removed from it.
 */
namespace Brireria.Core.Device.Events.Status;

/// <summary>
/// 设备的节目列表变化：删去的节目标识；为空表示变化不明，需整表重读
/// </summary>
public class DeviceProgramListChangedMessage
{
    public string DeviceSn { get; set; }

    public IReadOnlyCollection<string> RemovedIdentifiers { get; set; }
}
