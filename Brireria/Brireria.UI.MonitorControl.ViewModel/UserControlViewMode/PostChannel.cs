/*
 * Numbered channels, 0 to 3, through which the terminal is reached.
 */
namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    /// <summary>
    /// 与终端通讯的通道
    /// </summary>
    public enum PostChannel
    {
        Ethernet = 0,
        Wifi = 1,
        AP = 2,
        Mobile = 3,
    }
}
