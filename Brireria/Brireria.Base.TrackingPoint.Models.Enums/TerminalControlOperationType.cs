namespace Brireria.Base.TrackingPoint.Models.Enums;

/// <summary>
/// 终端控制埋点的操作类型
/// </summary>
public enum TerminalControlOperationType
{
    /// <summary>
    /// Reported by member name, so renaming changes the reported values.
    /// </summary>
    Rename,
    Delete,
    LogOut,
    ScreenResolution,
    SET_NET_WORK,
    StartPlay,
    PausePlay,
    ResumePlay,
}
