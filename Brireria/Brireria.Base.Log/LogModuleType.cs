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
    DeviceDiscover,
    DeviceMultiSelect,
    Error,
    ErrorCheck,
    File,
    GENERAL,
    INTERFACE,
    Network,
    Overspec,
    PerformanceMonitor,
    Program,
    Publish,
    RemoteSocket,
    SETTING,
    System,
    TaskCenter,
    UDiskPlay,
    UDiskPlayExport,
    UI,
    Utils,
    Video,
    VideoSplit,
}
