namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备类型
    /// </summary>
    public enum DeviceType
    {
        /// <summary>
        /// 普通播放终端
        /// </summary>
        Default = 0,

        /// <summary>
        /// 单片机解码卡
        /// </summary>
        SLedDecoder,

        /// <summary>
        /// ESP32-C3 终端
        /// </summary>
        ESP32C3,
    }
}
