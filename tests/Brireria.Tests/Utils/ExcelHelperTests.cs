using Brireria.Base.Utils.Helper.Office;
using Brireria.Base.Utils.Helper.Office.Excel;
using Brireria.Base.Utils.Helper.Office.Word;
using Xunit;

namespace Brireria.Tests.UtilsHelper;

/// <summary>
/// Excel documents to page images, up to where Excel itself is started: the checks before it, the
/// copy into the output folder, and the "not installed" answer (COM class not registered) that the
/// Office stand-in gives here. Capturing the pages needs Excel and the clipboard, so it is traced.
/// Word is traced too: WordHelperByOfficeInterop.GetImages runs its work through
/// TaskAsyncHelper.Run, whose signature names WPF's DispatcherPriority. There the stand-in's
/// ApplicationClass throws the same COMException, the work returns null, Clean deletes the copy,
/// and GetImages reports OfflineAndWpsNotInstalled.
/// </summary>
public class ExcelHelperTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brireria-excel-").FullName;

    [Fact]
    public void ExcelToPageImages_ChecksParametersAndSource_ThenReportsOfficeNotInstalled()
    {
        var helper = new ExcelHelperByOfficeInterop();
        var source = Path.Combine(_folder, "Book.xlsx");
        File.WriteAllText(source, "sheet");
        var output = Path.Combine(_folder, "out", "Book.xlsx-1920-1080-True-2-96");

        Assert.Equal(OfficeHelperResultCode.InconsistentRequestParameterTypes,
            helper.GetImages(source, output, out var images, new WordConversionParameters(1920, 1080)));
        Assert.Empty(images);

        Assert.Equal(OfficeHelperResultCode.FileOccupied,
            helper.GetImages(Path.Combine(_folder, "Missing.xlsx"), output, out images, new ExcelConversionParameters(1920, 1080, true, 2)));

        Assert.Equal(OfficeHelperResultCode.OfflineAndWpsNotInstalled,
            helper.GetImages(source, output, out images, new ExcelConversionParameters(1920, 1080, true, 2)));
        Assert.Empty(images);
        Assert.Equal("sheet", File.ReadAllText(Path.Combine(output, "Book.xlsx")));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
