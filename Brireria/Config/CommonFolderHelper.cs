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

    /// <summary>
    /// 程序数据库文件
    /// </summary>
    public static string DataBasePath => Path.Combine(ConfigFolder, "Brireria.db");

    /// <summary>
    /// 节目缩略图路径：数据目录\Thumbnail\节目UUID\文件名
    /// </summary>
    public static string GetThumbnailPath(string fileName, string playListUuid)
    {
        return Path.Combine(EnsureFolder(Path.Combine(ConfigFolder, "Thumbnail", playListUuid ?? "")), fileName);
    }

    private static string EnsureFolder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
