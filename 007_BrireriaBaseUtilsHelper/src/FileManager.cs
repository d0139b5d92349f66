using System.IO;

namespace Brireria.Base.Utils.Helper;

/// <summary>
/// 文件读写帮助类
/// </summary>
public static class FileManager
{
    /// <summary>
    /// 复制文件，目标已存在时覆盖
    /// </summary>
    public static void CopyFile(string sourceFilePath, string targetFilePath)
    {
        File.Copy(sourceFilePath, targetFilePath, true);
    }

    /// <summary>
    /// 把文本写入文件（覆盖），所在目录不存在时创建
    /// </summary>
    public static void WriteToFile(string filePath, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        File.WriteAllText(filePath, content);
    }

    /// <summary>
    /// 读取 JSON 文件并反序列化，文件不存在时返回 default
    /// </summary>
    public static T? ObjectFromFilePath<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return default;
        }

        return iJsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
    }
}
