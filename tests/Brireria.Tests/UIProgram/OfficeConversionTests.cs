using System.Reflection;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Helper;
using Config;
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
    public void PptToPageImages_CachedByFileContent_OtherwiseReportsNotInstalled()
    {
        var folder = Directory.CreateTempSubdirectory("brireria-ppt-").FullName;
        var (a, b) = (Path.Combine(folder, "a.pptx"), Path.Combine(folder, "b.pptx"));
        File.WriteAllText(a, "slides a");
        File.WriteAllText(b, "slides b");
        // Pages of a.pptx, converted before under the name deck.pptx.
        var cached = Path.Combine(CommonFolderHelper.OfficeImagesFolder, $"deck.pptx-{FileManager.GetMD5WithFilePath(a, false)}");
        Directory.CreateDirectory(cached);
        File.WriteAllText(Path.Combine(cached, "0.png"), "");
        File.WriteAllText(Path.Combine(cached, ".complete"), "");
        // A conversion of b.pptx that stopped part way left a page but no completion marker.
        var partial = Directory.CreateDirectory(Path.Combine(CommonFolderHelper.OfficeImagesFolder, $"deck.pptx-{FileManager.GetMD5WithFilePath(b, false)}")).FullName;
        File.WriteAllText(Path.Combine(partial, "0.png"), "");

        OfficeConvertImageGroupResult Convert(string source)
        {
            var widget = new WidgetData { Uuid = Guid.NewGuid(), DataSource = "deck.pptx", OriginalDataSource = source };
            int generation = Call<int>("BeginOfficeConversionGeneration", widget.Uuid, OfficeDataType.Ppt);
            return Call<OfficeConvertImageGroupResult>("PptToImageGroupSync", widget, generation);
        }

        Assert.Equal(OfficeHelperResultCode.Success, Convert(a).Code);
        // Another file of the same name is not served a's pages, nor its own unfinished ones;
        // without Office or WPS it fails.
        var other = Convert(b);
        Assert.Equal(OfficeHelperResultCode.OfflineAndWpsNotInstalled, other.Code);
        Assert.Empty(other.ImagePaths);
        Directory.Delete(folder, true);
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
