namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备 IP 所在的连接方式
    /// </summary>
    public enum DeviceConnectType
    {
        Ethernet,
        WIFI,
        AP,
        Primary_Himalaya,
        Secondary_Himalaya,
        Backup_Himalaya,
    }
}
