/*
 * Bundles the group list and the device list into one read-only object; the constructor stores
 * both references as given, with no copying or null checks.
 */
using System.Collections.Generic;

namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备启动阶段的只读快照。
    /// </summary>
    public sealed class DeviceStartupSnapshot
    {
        public DeviceStartupSnapshot(IReadOnlyList<DeviceGroupModel> groups, IReadOnlyList<DeviceModel> devices)
        {
            Groups = groups;
            Devices = devices;
        }

        /// <summary>
        /// 分组列表。
        /// </summary>
        public IReadOnlyList<DeviceGroupModel> Groups { get; }

        /// <summary>
        /// 设备列表。
        /// </summary>
        public IReadOnlyList<DeviceModel> Devices { get; }
    }
}
