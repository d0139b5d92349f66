/*
 * Sends program logs through one NLog logger named "Brireria" to a daily file, and offers
 * overloads that prepend bracketed tags to the text. Init must run at startup; it replaces the
 * whole NLog configuration with a single file target. The tagged overloads only build text and
 * forward, so every route ends in one of the four base methods, with an optional module tag placed
 * before an optional method tag.
 */
using System.IO;
using Config;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Brireria.Base.Log;

/// <summary>
/// 程序日志，经 NLog 写入数据目录下的 Logs 文件夹
/// </summary>
public static class NLogHelper
{
    private static readonly Logger Logger = LogManager.GetLogger("Brireria");

    /// <summary>
    /// 按 CommonFolderHelper 的数据目录配置日志文件
    /// </summary>
    public static void Init()
    {
        var config = new LoggingConfiguration();
        // ${shortdate} makes NLog start a new file per day under ConfigFolder/Logs; each line
        // carries the timestamp, the upper-case level, the message and, when given, the full
        // exception text.
        var file = new FileTarget("file")
        {
            FileName = Path.Combine(CommonFolderHelper.ConfigFolder, "Logs", "${shortdate}.log"),
            Layout = "${longdate} ${level:uppercase=true} ${message} ${exception:format=tostring}"
        };
        // Every level from Debug up reaches the file; Trace does not.
        config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
        LogManager.Configuration = config;
    }

    public static void LogDebug(string message, Exception ex = null) => Logger.Debug(ex, message);
    public static void LogInfo(string message, Exception ex = null) => Logger.Info(ex, message);
    public static void LogWarn(string message, Exception ex = null) => Logger.Warn(ex, message);
    public static void LogError(string message, Exception ex = null) => Logger.Error(ex, message);

    public static void LogDebug(LogModuleType module, string message, Exception ex = null) => LogDebug($"[{module}] {message}", ex);
    public static void LogInfo(LogModuleType module, string message, Exception ex = null) => LogInfo($"[{module}] {message}", ex);
    public static void LogWarn(LogModuleType module, string message, Exception ex = null) => LogWarn($"[{module}] {message}", ex);
    public static void LogError(LogModuleType module, string message, Exception ex = null) => LogError($"[{module}] {message}", ex);

    /// <summary>
    /// With two strings the second is taken as the method name, not an exception: LogInfo("done",
    /// "Load") writes "[Load] done".
    /// </summary>
    public static void LogDebug(string message, string method) => LogDebug($"[{method}] {message}");
    public static void LogInfo(string message, string method) => LogInfo($"[{method}] {message}");
    public static void LogWarn(string message, string method) => LogWarn($"[{method}] {message}");
    public static void LogError(string message, Exception ex, string method) => LogError($"[{method}] {message}", ex);

    /// <summary>
    /// The module tag goes outside the method tag: LogInfo(LogModuleType.Network, "ok", "Start")
    /// writes "[Network] [Start] ok".
    /// </summary>
    public static void LogDebug(LogModuleType module, string message, string method) => LogDebug(module, $"[{method}] {message}");
    public static void LogInfo(LogModuleType module, string message, string method) => LogInfo(module, $"[{method}] {message}");
    public static void LogWarn(LogModuleType module, string message, string method) => LogWarn(module, $"[{method}] {message}");
    public static void LogError(LogModuleType module, string message, Exception ex, string method) => LogError(module, $"[{method}] {message}", ex);
}
