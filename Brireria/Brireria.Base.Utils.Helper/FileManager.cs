using System.IO;
using System.Security.Cryptography;
using System.Text;
using Brireria.Base.Log;
using Newtonsoft.Json;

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

    /// <summary>
    /// 读取内容为 JSON（UTF-8，可带 BOM）Base64 的文件并反序列化，文件不存在或读不出时返回 default
    /// </summary>
    public static T? ObjectFromFileByBase64<T>(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return default;
        }

        try
        {
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(filePath))).TrimStart('\uFEFF');
            return iJsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            NLogHelper.LogWarn(LogModuleType.Program, $"ObjectFromFileByBase64 {filePath}: {ex.Message}");
            return default;
        }
    }

    /// <summary>
    /// 文件的 MD5（小写十六进制），路径为空或读取失败时返回 null。
    /// isFullFile 为 false 且文件超过 64 MB 时只取首尾各 4 MB 与长度计算，用作缓存文件名。
    /// </summary>
    public static string? GetMD5WithFilePath(string filePath, bool isFullFile = true)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            using var stream = File.OpenRead(filePath);
            const int part = 4 * 1024 * 1024;
            if (isFullFile || stream.Length <= 16L * part)
            {
                return Convert.ToHexStringLower(MD5.HashData(stream));
            }

            var buffer = new byte[2 * part + sizeof(long)];
            stream.ReadExactly(buffer, 0, part);
            stream.Seek(-part, SeekOrigin.End);
            stream.ReadExactly(buffer, part, part);
            BitConverter.TryWriteBytes(buffer.AsSpan(2 * part), stream.Length);
            return Convert.ToHexStringLower(MD5.HashData(buffer));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// 文本（UTF-8）的 MD5，小写十六进制
    /// </summary>
    public static string GetMD5WithString(string text)
    {
        return Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty)));
    }

    /// <summary>
    /// 文件大小（字节），文件不存在时为 0
    /// </summary>
    public static long GetFileSizeByFilePath(string filePath)
    {
        return File.Exists(filePath) ? new FileInfo(filePath).Length : 0;
    }
}
