using System.IO;

namespace Config;

/// <summary>
/// 程序的数据目录及其子目录。环境变量 BRIRERIA_DATA_DIR 可把它移到别处（测试用临时目录）。
/// </summary>
public static class CommonFolderHelper
{
    public const string DataDirVariable = "BRIRERIA_DATA_DIR";

    /// <summary>
    /// 数据根目录
    /// </summary>
    public static string ConfigFolder => EnsureFolder(Environment.GetEnvironmentVariable(DataDirVariable) is { Length: > 0 } dir
        ? dir
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brireria"));

    private static string EnsureFolder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
