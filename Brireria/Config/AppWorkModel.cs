namespace Config;

/// <summary>
/// 主窗口的模块：节目、排期、设备控制
/// </summary>
public enum AppWorkModel
{
    Program,
    Schedule,
    Device,
}
