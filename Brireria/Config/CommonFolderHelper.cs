using System.IO;

namespace Config;

/// <summary>
/// 程序的数据目录及其子目录。环境变量 BRIRERIA_DATA_DIR 可把它移到别处（测试用临时目录）。
/// 取目录或文件路径时，所在目录不存在则创建。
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
    /// 节目编辑器中用户保存的自定义布局（LayoutBorderModel 列表的 JSON）
    /// </summary>
    public static string LayoutBorderPath => Path.Combine(ConfigFolder, "LayoutBorder.json");

    /// <summary>
    /// 下载的设备升级包
    /// </summary>
    public static string UpgradePackageFolder => GetFolder("UpgradePackage");

    /// <summary>
    /// 数据目录下 folderName 子目录中的文件
    /// </summary>
    public static string GetConfigPath(string fileName, string folderName) => Path.Combine(GetFolder(folderName), fileName);

    /// <summary>
    /// 音频素材，subFolder 为空时直接放在 Audio 下
    /// </summary>
    public static string GetAudioPath(string fileName, string subFolder) => Path.Combine(GetFolder("Audio", subFolder), fileName);

    /// <summary>
    /// 节目页面的缩略图，按节目 uuid 分目录
    /// </summary>
    public static string GetThumbnailPath(string fileName, string programUuid) => Path.Combine(GetFolder("Thumbnail", programUuid), fileName);

    /// <summary>
    /// 文本控件转出的图片缓存，按控件分目录
    /// </summary>
    public static string GetTextImagesCachePath(string fileName, string subFolder) =>
        Path.Combine(GetFolder("TextImagesCache", subFolder), fileName);

    /// <summary>
    /// 炫彩文字转出的图片缓存，按控件分目录
    /// </summary>
    public static string GetColorfulTextImagesCachePath(string fileName, string subFolder) =>
        Path.Combine(GetFolder("ColorfulTextImagesCache", subFolder), fileName);

    /// <summary>
    /// 转码后的视频；isTemp 为 true 时是转码进行中写入的临时位置
    /// </summary>
    public static string GetVideoConvertPath(string fileName, bool isTemp) =>
        Path.Combine(GetFolder("VideoConvert", isTemp ? "Temp" : ""), fileName);

    /// <summary>
    /// 旋转后的视频，按源文件 md5 分目录；isTemp 为 true 时是旋转进行中写入的临时位置
    /// </summary>
    public static string GetVideoRotatePath(string md5, string fileName, bool isTemp) =>
        Path.Combine(GetFolder("VideoRotate", md5, isTemp ? "Temp" : ""), fileName);

    /// <summary>
    /// 切分后的视频片段
    /// </summary>
    public static string GetVideoSplitPath(string fileName) => Path.Combine(GetFolder("VideoSplit"), fileName);

    /// <summary>
    /// 随程序发布的文件（程序所在目录下）
    /// </summary>
    public static string GetStartupPath(string fileName, string folderName) =>
        Path.Combine(AppContext.BaseDirectory, folderName, fileName);

    /// <summary>
    /// 导入的媒体文件（按 MD5 命名）
    /// </summary>
    public static string MediaFolder => GetFolder("Media");

    /// <summary>
    /// 表格控件的 xlsx 文件
    /// </summary>
    public static string TableMediaFolder => GetFolder("Table");

    /// <summary>
    /// 数据库表格控件的 xlsx 文件
    /// </summary>
    public static string DataBaseMediaFolder => GetFolder("DataBase");

    /// <summary>
    /// Office/PDF 文档转出的页面图片缓存
    /// </summary>
    public static string OfficeImagesFolder => GetFolder("OfficeImages");

    /// <summary>
    /// 临时文件目录（如节目导出的中间文件）
    /// </summary>
    public static string TempFolder => GetFolder("Temp");

    /// <summary>
    /// AI 生成的图片与媒体的下载目录
    /// </summary>
    public static string AiDownloadFolder => GetFolder("AiDownload");

    private static string GetFolder(params string[] names) => EnsureFolder(Path.Combine([ConfigFolder, .. names]));

    private static string EnsureFolder(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
