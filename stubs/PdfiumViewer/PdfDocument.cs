// Stand-in for the PdfiumViewer library, which NuGet doesn't serve here: the members that the
// Office helpers call. Docnet.Core (PDFium) reads the page sizes and renders the pages.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Docnet.Core;
using Docnet.Core.Models;

namespace PdfiumViewer;

public sealed class PdfDocument : IDisposable
{
    private readonly string _path;

    private PdfDocument(string path)
    {
        _path = path;
        // A scaling factor of 1 renders one pixel per point, so the sizes come out in points.
        using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1d));
        var sizes = new List<SizeF>();
        for (var i = 0; i < reader.GetPageCount(); i++)
        {
            using var page = reader.GetPageReader(i);
            sizes.Add(new SizeF(page.GetPageWidth(), page.GetPageHeight()));
        }
        PageSizes = sizes;
    }

    public static PdfDocument Load(string path) => new(path);

    /// <summary>
    /// Page sizes in points (1/72 inch), in page order.
    /// </summary>
    public IList<SizeF> PageSizes { get; }

    public int PageCount => PageSizes.Count;

    /// <summary>
    /// Renders one page stretched to width x height pixels on a white background, tagged with the
    /// given resolution.
    /// </summary>
    public Image Render(int page, int width, int height, float dpiX, float dpiY, bool forPrinting)
    {
        using var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions((double)width / PageSizes[page].Width));
        using var pageReader = reader.GetPageReader(page);
        var bgra = pageReader.GetImage(forPrinting ? RenderFlags.RenderForPrinting : RenderFlags.RenderAnnotations);
        int renderedWidth = pageReader.GetPageWidth(), renderedHeight = pageReader.GetPageHeight();

        using var rendered = new Bitmap(renderedWidth, renderedHeight, PixelFormat.Format32bppArgb);
        var bits = rendered.LockBits(new Rectangle(0, 0, renderedWidth, renderedHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bgra, 0, bits.Scan0, bgra.Length);
        rendered.UnlockBits(bits);

        var result = new Bitmap(width, height);
        result.SetResolution(dpiX, dpiY);
        using var graphics = Graphics.FromImage(result);
        graphics.Clear(Color.White);
        graphics.DrawImage(rendered, 0, 0, width, height);
        return result;
    }

    public void Dispose()
    {
    }
}
