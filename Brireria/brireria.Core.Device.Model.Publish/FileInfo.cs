namespace brireria.Core.Device.Model.Publish;

/// <summary>
/// 发布到设备的一个文件：本地路径、MD5、大小与设备上的文件名
/// </summary>
public class FileInfo
{
    /// <summary>
    /// Shares its name with System.IO.FileInfo, so files importing both namespaces must qualify it.
    /// </summary>
    public FileInfo(string path, string md5, long size, string name)
    {
        Path = path;
        MD5 = md5;
        Size = size;
        Name = name;
    }

    public string Path { get; set; }

    public string MD5 { get; set; }

    public long Size { get; set; }

    public string Name { get; set; }
}
