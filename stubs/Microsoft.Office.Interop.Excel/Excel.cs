// Stand-in for the Excel COM interop assembly. Excel is a host program that can't run here, so
// creating Application fails the way it does on a machine without Office: COMException
// 0x80040154 (class not registered), which the Office helpers report as OfflineAndWpsNotInstalled.
// The other types only carry the members the helpers call, in the shapes they call them.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

public class Application
{
    public Application() => throw new COMException("Excel is not installed (stand-in)", unchecked((int)0x80040154));

    public bool DisplayAlerts { get; set; }
    public string Version { get; }
    public int Build { get; }
    public Workbooks Workbooks { get; }

    public void Quit()
    {
    }
}

public interface Workbooks
{
    Workbook Open(string Filename);
}

public interface Workbook
{
    Sheets Sheets { get; }
    void Close(object SaveChanges, object Filename, object RouteWorkbook);
}

public interface Sheets
{
    object this[object Index] { get; }
}

public interface Worksheet
{
    PageSetup PageSetup { get; }
    Range UsedRange { get; }
    Range Cells { get; }
    Range get_Range(object Cell1, object Cell2);
}

public interface PageSetup
{
    object Zoom { get; }
    double LeftMargin { get; }
    double RightMargin { get; }
    double TopMargin { get; }
    double BottomMargin { get; }
    double HeaderMargin { get; }
    double FooterMargin { get; }
}

public interface Range
{
    object this[object RowIndex, object ColumnIndex] { get; }
    Range Rows { get; }
    Range Columns { get; }
    int Count { get; }
    int Row { get; }
    int Column { get; }
    Range Find(object What, XlFindLookIn LookIn, XlSearchOrder SearchOrder, XlSearchDirection SearchDirection);
    void CopyPicture(XlPictureAppearance Appearance, XlCopyPictureFormat Format);
}

public enum XlSearchDirection
{
    xlPrevious = 2
}

public enum XlFindLookIn
{
    xlFormulas = -4123,
    xlValues = -4163
}

public enum XlSearchOrder
{
    xlByRows = 1,
    xlByColumns = 2
}

public enum XlPictureAppearance
{
    xlScreen = 1
}

public enum XlCopyPictureFormat
{
    xlBitmap = 2
}
