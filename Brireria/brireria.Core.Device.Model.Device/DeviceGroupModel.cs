/*
 * Describes a group node in the device tree, linked to its parent through Pid. A new group
 * defaults to the root parent at level 1, and callers must set Pid and Level for nested groups.
 */
namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备分组
    /// </summary>
    public class DeviceGroupModel : BaseDeviceModel
    {
        public string Id { get; set; }

        /// <summary>
        /// 上级分组ID，顶层分组为 DeviceModel.GROUPROOTNODE
        /// </summary>
        public string Pid { get; set; } = DeviceModel.GROUPROOTNODE;

        public string Name { get; set; }

        /// <summary>
        /// 层级，顶层分组为 1
        /// </summary>
        public int Level { get; set; } = 1;

        public GroupType GroupType { get; set; }

        public int OrderIndex { get; set; }
    }
}
