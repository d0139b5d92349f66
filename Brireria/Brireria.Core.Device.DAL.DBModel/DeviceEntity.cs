/*
 * Defines two table rows: known devices keyed by serial number, and device groups keyed by Id.
 */
using System.ComponentModel.DataAnnotations;
using DB.DAL.DBModels;

namespace Brireria.Core.Device.DAL.DBModel;

/// <summary>
/// Device 表：已知设备（设备树在下次启动时恢复）
/// </summary>
public class DeviceEntity : DBBaseEntity
{
    /// <summary>
    /// Sn is the primary key, so there is one row per device serial.
    /// </summary>
    [Key]
    public string Sn { get; set; }

    public string AliasName { get; set; }

    public string IpAddress { get; set; }

    public string ProductName { get; set; }

    public int ModelId { get; set; }

    /// <summary>
    /// Separate HTTPS and WebSocket entrance ports are kept for each device.
    /// </summary>
    public int TerminalEntrancePortHttps { get; set; }

    public int TerminalEntrancePortWebSocket { get; set; }

    /// <summary>
    /// Screen width and height are stored on the device row.
    /// </summary>
    public int ScreenWidth { get; set; }

    public int ScreenHeight { get; set; }

    public string Password { get; set; }

    public bool AutoLogin { get; set; }

    public bool IsAppointIp { get; set; }

    public string DeviceGroupId { get; set; }

    public int OrderIndex { get; set; }
}

/// <summary>
/// DeviceGroup 表：设备分组
/// </summary>
public class DeviceGroupEntity : DBBaseEntity
{
    /// <summary>
    /// The group's primary key is a string Id.
    /// </summary>
    [Key]
    public string Id { get; set; }

    public string Pid { get; set; }

    public string Name { get; set; }

    public int Level { get; set; }

    public int GroupType { get; set; }

    public int OrderIndex { get; set; }
}
