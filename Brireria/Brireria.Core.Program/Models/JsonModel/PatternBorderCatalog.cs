/*
 * Finds the pattern-border images under Images/Border, reads each image's pixel height as its
 * border width, and caches the sorted list on first access. TryGetByMvalue searches that cache.
 * ResolveBorderPath chooses between a saved path and its original.
 */
using System.IO;

namespace Brireria.Core.Program.Models.JsonModel;

/// <summary>
/// 花纹边框的图片：边框记下的图片在时用它，不在时用原图
/// 随程序发布的花纹边框在程序目录 Images/Border 下，文件名是样式号（大于 5），如 7.png；边框宽度为图片高度
/// </summary>
public static class PatternBorderCatalog
{
    /// <summary>
    /// Load fills this once. An empty result is cached too, so files added later are not seen.
    /// </summary>
    private static List<PatternBorderMeta>? _all;

    /// <summary>
    /// 随程序发布的花纹边框，按样式号排序
    /// </summary>
    public static IReadOnlyList<PatternBorderMeta> All => _all ??= Load();

    public static string ResolveBorderPath(string borderSource, string originalBorderSource)
    {
        if (!string.IsNullOrEmpty(borderSource) && File.Exists(borderSource))
        {
            return borderSource;
        }
        // Example: if borderSource is missing on disk and originalBorderSource is empty,
        // borderSource itself is returned.
        return !string.IsNullOrEmpty(originalBorderSource) ? originalBorderSource : borderSource ?? string.Empty;
    }

    /// <summary>
    /// 按样式号找花纹边框
    /// </summary>
    public static bool TryGetByMvalue(int mvalue, out PatternBorderMeta meta)
    {
        // Returns false with meta null when no style matches. With duplicate numbers, such as
        // 7.png and 07.png, the one the stable sort places first wins.
        meta = All.FirstOrDefault(m => m.Mvalue == mvalue)!;
        return meta != null;
    }

    private static List<PatternBorderMeta> Load()
    {
        var folder = Path.Combine(AppContext.BaseDirectory, "Images", "Border");
        if (!Directory.Exists(folder))
        {
            return new List<PatternBorderMeta>();
        }
        // Example: 12.png becomes style 12, while 5.png and names that are not integers are
        // dropped.
        return Directory.GetFiles(folder, "*.png")
            .Select(file => int.TryParse(Path.GetFileNameWithoutExtension(file), out var style) && style > 5
                ? new PatternBorderMeta(style, file, PngHeight(file))
                : null)
            .OfType<PatternBorderMeta>()
            .OrderBy(m => m.Mvalue)
            .ToList();
    }

    // PNG 的 IHDR：第 16-23 字节为宽、高（大端）
    private static int PngHeight(string file)
    {
        var header = new byte[24];
        using (var stream = File.OpenRead(file))
        {
            stream.ReadExactly(header);
        }
        // Example: bytes 0x00 0x00 0x00 0x1E in those positions give a border width of 30. A file
        // shorter than 24 bytes makes ReadExactly throw.
        return (header[20] << 24) | (header[21] << 16) | (header[22] << 8) | header[23];
    }
}

/// <summary>
/// 一种花纹边框：样式号、图片路径与边框宽度（像素）
/// </summary>
public record PatternBorderMeta(int Mvalue, string ImagePath, int BorderWidth);
