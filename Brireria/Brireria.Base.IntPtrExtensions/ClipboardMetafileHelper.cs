/*
 * Reads an enhanced metafile from the Windows clipboard through user32 and gdi32 calls. The
 * clipboard is opened, checked for the format, its handle is copied, and a finally block then
 * closes it, so every path that opened it also closes it. The result is a Metafile that owns its
 * own copy.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Brireria.Base.IntPtrExtensions;

/// <summary>
/// 读取剪贴板上的增强型图元文件（CF_ENHMETAFILE）。WinForms 的 Clipboard 取不出它，只能经 Win32 读取。
/// </summary>
public static class ClipboardMetafileHelper
{
    /// <summary>
    /// Standard Win32 clipboard format number for enhanced metafiles.
    /// </summary>
    private const uint CF_ENHMETAFILE = 14;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    /// <summary>
    /// A null file name makes the copy a memory-based metafile.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr CopyEnhMetaFile(IntPtr hemfSrc, string? lpszFile);

    /// <summary>
    /// 取剪贴板上图元文件的副本；没有或剪贴板打不开时返回 null。hWnd 为打开剪贴板的窗口，可为 IntPtr.Zero。
    /// </summary>
    public static Metafile? GetEnhMetafileOnClipboard(IntPtr hWnd)
    {
        // If the clipboard cannot be opened, for example while another window holds it, null is
        // returned at once without retrying.
        if (!OpenClipboard(hWnd))
        {
            return null;
        }

        try
        {
            if (!IsClipboardFormatAvailable(CF_ENHMETAFILE))
            {
                return null;
            }

            // 剪贴板上的句柄归剪贴板所有，复制一份交给 Metafile，随 Metafile 释放
            var copy = CopyEnhMetaFile(GetClipboardData(CF_ENHMETAFILE), null);
            // A zero handle from a failed copy gives null.
            return copy == IntPtr.Zero ? null : new Metafile(copy, true);
        }
        finally
        {
            CloseClipboard();
        }
    }
}
