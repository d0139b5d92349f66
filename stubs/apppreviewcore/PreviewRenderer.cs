// Stand-in for the native preview renderer (apppreviewcore.dll), which draws a published program
// in a preview window and renders text content to images for point-to-point publishing. It keeps
// the preview that was asked for (program folder, page) as its open window, and renders a text
// request as a PNG of the requested size filled with its background colour.
using System.Globalization;
using System.Text.Json.Nodes;
using StbImageWriteSharp;

namespace AppPreviewCore;

public static class PreviewRenderer
{
    private static readonly object Sync = new();

    /// <summary>The program folder the preview window shows, or null when no window is open.</summary>
    public static string? OpenProgramFolder { get; private set; }

    /// <summary>The page the preview window shows.</summary>
    public static int OpenPageIndex { get; private set; }

    /// <summary>
    /// Opens the preview window on the program whose files are in programFolder (its relation
    /// file is the entry), or, when it is already open, brings it to that program and page.
    /// Returns 0, or 1 when the folder has no relation file.
    /// </summary>
    public static int StartOrActivate(string programFolder, string relationFileName, int pageIndex)
    {
        if (!File.Exists(Path.Combine(programFolder, relationFileName)))
        {
            return 1;
        }
        lock (Sync)
        {
            OpenProgramFolder = programFolder;
            OpenPageIndex = pageIndex;
        }
        return 0;
    }

    /// <summary>
    /// Renders a text request ({"width","height","backgroundColor", ...}) to a PNG at outPath.
    /// Returns 0, or 1 when the request has no usable size.
    /// </summary>
    public static int GrabText(string contentJson, string outPath, IReadOnlyCollection<string> fontFiles)
    {
        JsonNode? request = JsonNode.Parse(contentJson);
        int width = request?["width"]?.GetValue<int>() ?? 0;
        int height = request?["height"]?.GetValue<int>() ?? 0;
        if (width <= 0 || height <= 0)
        {
            return 1;
        }
        byte[] color = ParseColor(request?["backgroundColor"]?.GetValue<string>());
        var pixels = new byte[width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            color.CopyTo(pixels, i);
        }
        using var stream = File.Create(outPath);
        new ImageWriter().WritePng(pixels, width, height, ColorComponents.RedGreenBlueAlpha, stream);
        return 0;
    }

    /// <summary>"#AARRGGBB" or "#RRGGBB" to R, G, B, A.</summary>
    private static byte[] ParseColor(string? text)
    {
        string hex = (text ?? "").TrimStart('#');
        if (hex.Length == 6)
        {
            hex = "FF" + hex;
        }
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
        {
            return new byte[] { 0, 0, 0, 0 };
        }
        return new[] { (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24) };
    }
}
