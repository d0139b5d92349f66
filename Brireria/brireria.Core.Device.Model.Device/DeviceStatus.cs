namespace brireria.Core.Device.Model.Device
{
    /// <summary>
    /// 设备状态。同一状态在各处的不同写法取同一个值。
    /// </summary>
    public enum DeviceStatus
    {
        /// <summary>
        /// 离线
        /// </summary>
        Offline = 0,
        OffLine = Offline,
        Defaults = Offline,

        /// <summary>
        /// 在线未登录
        /// </summary>
        Idle = 1,
        NotLoggedIn = Idle,
        Unlogin = Idle,

        /// <summary>
        /// 在线已登录
        /// </summary>
        Online = 2,
        OnlineLogged = Online,
        Busy = Online,

        /// <summary>
        /// 在线，登录认证失败
        /// </summary>
        AuthenticationFailed = 3,
    }
}
