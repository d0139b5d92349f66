// Stand-in for the Word COM interop assembly. Word is a host program that can't run here, so
// creating ApplicationClass fails the way it does on a machine without Office:
// COMException 0x80040154 (class not registered), which WordHelperByOfficeInterop reports as
// OfflineAndWpsNotInstalled. The other types only carry the members the helper calls, with the
// ref and by-value parameters exactly as it passes them.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Word;

public class ApplicationClass
{
    public ApplicationClass() => throw NotInstalled();

    public bool Visible { get; set; }
    public Documents Documents { get; }

    public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
    {
    }

    internal static COMException NotInstalled() =>
        new("Word is not installed (stand-in)", unchecked((int)0x80040154));
}

public class Document
{
    public PageSetup PageSetup { get; }
    public Range Content { get; }
    public Window ActiveWindow { get; }

    public Range Range(object Start, object End) => throw ApplicationClass.NotInstalled();

    public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
    {
    }
}

public interface Documents
{
    Document Open(ref object FileName, ref object ConfirmConversions, object ReadOnly, ref object AddToRecentFiles,
        ref object PasswordDocument, ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument,
        ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible,
        ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform);
}

public interface PageSetup
{
    float LeftMargin { get; set; }
    float RightMargin { get; set; }
    float TopMargin { get; set; }
    float BottomMargin { get; set; }
    float PageWidth { get; set; }
    float PageHeight { get; set; }
}

public interface Window
{
    Selection Selection { get; }
}

public interface Selection
{
    Range GoTo(ref object What, ref object Which, ref object Count, ref object Name);
    Paragraphs Paragraphs { get; }
}

public interface Paragraphs
{
    Paragraph this[int Index] { get; }
}

public interface Paragraph
{
    Range Range { get; }
}

public interface Range
{
    int Start { get; set; }
    int End { get; }
    void CopyAsPicture();
    Range GoToNext(WdGoToItem What);
    object Delete(ref object Unit, ref object Count);
}

public enum WdSaveOptions
{
    wdDoNotSaveChanges = 0
}

public enum WdGoToItem
{
    wdGoToPage = 1
}

public enum WdGoToDirection
{
    wdGoToFirst = 1
}
