namespace Brireria.Base.Log;

/// <summary>
/// 日志模块，写在每行日志的开头
/// </summary>
public enum LogModuleType
{
    AI,
    AiBeautify,
    AppStartup,
    BACKHELPER,
    BllFold,
    CheckUpdate,
    Common,
    Database,
    DatabaseDebug,
    Device,
    ErrorCheck,
    File,
    GENERAL,
    INTERFACE,
    Network,
    Overspec,
    Player,
    PerformanceMonitor,
    Program,
    Proto,
    Publish,
    RemoteSocket,
    SETTING,
    System,
    Table,
    TaskCenter,
    Template,
    UDiskPlay,
    UDiskPlayExport,
    UI,
    UI_Program,
    UI_Player,
    Utils,
    Video,
    VideoSplit,
}
