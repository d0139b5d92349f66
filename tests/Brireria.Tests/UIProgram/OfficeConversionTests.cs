using System.Reflection;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Helper;
using Xunit;

namespace Brireria.Tests.UIProgram;

/// <summary>
/// Office documents to page images (OfficeToImageGroupHelper). OfficeToImageGroup hands the work to
/// TaskAsyncHelper.Run/RunWithParam (WPF signatures), so the tests start at the worker's own step.
/// Word, Excel and PDF are traced: their steps first read ScreenDpiHelper.GetDpi or
/// TaskAsyncHelper.Run, and PdfiumViewer renders pages as System.Drawing images; neither runs
/// on Linux.
/// </summary>
[Collection(DataDirCollection.Name)]
public class OfficeConversionTests
{
    private static T Call<T>(string name, params object[] args) =>
        (T)typeof(OfficeToImageGroupHelper).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args)!;

    [Fact]
    public void PptToPageImages_WithoutOfficeOrWps_ReportsNotInstalled()
    {
        var source = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.pptx");
        File.WriteAllText(source, "slides");
        try
        {
            var widget = new WidgetData { Uuid = Guid.NewGuid(), DataSource = "deck.pptx", OriginalDataSource = source };
            int generation = Call<int>("BeginOfficeConversionGeneration", widget.Uuid, OfficeDataType.Ppt);
            var result = Call<OfficeConvertImageGroupResult>("PptToImageGroupSync", widget, generation);
            Assert.Equal(OfficeHelperResultCode.OfflineAndWpsNotInstalled, result.Code);
            Assert.Empty(result.ImagePaths);
        }
        finally
        {
            File.Delete(source);
        }
    }

    [Fact]
    public void ConvertedPages_AreServedFromCache_InPageOrder()
    {
        var folder = Directory.CreateTempSubdirectory("brireria-office-").FullName;
        foreach (var name in new[] { "10.png", "2.png", "Head.png", "2_cropped.png", "temp.jpg", ".complete" })
        {
            File.WriteAllText(Path.Combine(folder, name), "");
        }

        Assert.True(OfficeToImageGroupHelper.GetCacheOfficeResult(folder, out var images));
        Assert.Equal(["2.png", "10.png", "Head.png"], images.Select(Path.GetFileName));
        Directory.Delete(folder, true);
    }
}
