using System.IO;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 花纹边框的图片：边框记下的图片在时用它，不在时用原图
/// </summary>
public static class PatternBorderCatalog
{
    public static string ResolveBorderPath(string borderSource, string originalBorderSource)
    {
        if (!string.IsNullOrEmpty(borderSource) && File.Exists(borderSource))
        {
            return borderSource;
        }
        return !string.IsNullOrEmpty(originalBorderSource) ? originalBorderSource : borderSource ?? string.Empty;
    }
}
