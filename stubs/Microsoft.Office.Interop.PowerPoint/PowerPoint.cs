// Stand-in for the PowerPoint COM interop assembly (with MsoTriState of office.dll). PowerPoint is
// a host program that can't run here, so creating the Application fails the way it does on a
// machine without Office: COMException 0x80040154 (class not registered), which
// PptHelperByOfficeInterop reports as OfflineAndWpsNotInstalled. The other types only carry the
// members the helper calls.
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
    }
}

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Application
    {
        public Application() => throw new COMException("PowerPoint is not installed (stand-in)", unchecked((int)0x80040154));

        public Presentations Presentations { get; } = null!;

        public void Quit()
        {
        }
    }

    public interface Presentations
    {
        Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow);
    }

    public interface Presentation
    {
        PageSetup PageSetup { get; }
        Slides Slides { get; }
        void Close();
    }

    public interface PageSetup
    {
        float SlideWidth { get; }
        float SlideHeight { get; }
    }

    public interface Slides
    {
        int Count { get; }
        Slide this[int index] { get; }
    }

    public interface Slide
    {
        void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight);
    }
}
