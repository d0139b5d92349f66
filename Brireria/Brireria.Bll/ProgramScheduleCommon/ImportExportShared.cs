/*
 * Shared helpers for schedule import and export: they resolve the export and import folders, map a
 * stage's 0–100 progress onto one overall bar, check that a source file opens and that the target
 * drive has room, decide whether an identical copy already exists, and copy files with progress
 * and cancellation. All members are static and keep no state between calls. A copy that is
 * canceled, or that hits an IO or access error, deletes its partial target before returning.
 */
using System;
using System.IO;
using System.Threading;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;

namespace Brireria.Bll.ProgramScheduleCommon;

/// <summary>
/// 导入导出共用：导出目录、总进度换算、素材与目标盘检查、带进度与取消的拷贝
/// </summary>
public static class ImportExportShared
{
    /// <summary>
    /// 总进度里协议阶段止于 5，媒体拷贝占 5 到 99，完成为 100
    /// </summary>
    private const double ProtocolEndProgress = 5d;
    /// <summary>
    /// Together with ProtocolEndProgress this splits the overall bar: 5 + 94 = 99, so media copying
    /// ends at 99 and only ProgressStatus.Finish reaches 100.
    /// </summary>
    private const double MediaCopySpanProgress = 94d;

    /// <summary>
    /// Each read takes up to 1 MiB, and each chunk triggers one progress report, so a 10 MiB file
    /// gives ten reports.
    /// </summary>
    private const int CopyBufferSize = 1024 * 1024;

    /// <summary>
    /// 导出目录：所选目录（及其下的 subPath），不存在时创建
    /// </summary>
    public static string GetExportPath(string selectPath, string subPath = "")
    {
        // Path.Combine ignores an empty subPath, so the default returns selectPath itself.
        // CreateDirectory also creates missing parents and does nothing when the folder already
        // exists.
        string path = Path.Combine(selectPath, subPath);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// 导入目录：所选目录；选到导出目录里的 program 或 media 时为其上一级
    /// </summary>
    public static string GetImportPath(string selectPath)
    {
        // A trailing separator is trimmed first, so a selection such as .../export/media/ still
        // yields .../export as its parent rather than .../export/media.
        string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(selectPath));
        // The folder holding command.json wins: the selection itself if it has one, otherwise its
        // parent if that has one, otherwise the selection unchanged. A root folder has a null
        // parent and is returned as is.
        return !File.Exists(Path.Combine(selectPath, "command.json")) && parent != null && File.Exists(Path.Combine(parent, "command.json"))
            ? parent
            : selectPath;
    }

    /// <summary>
    /// 阶段内进度（0–100）换算成总进度
    /// </summary>
    public static double CalculateOverallProgress(ProgressStatus status, double progress)
    {
        switch (status)
        {
            case ProgressStatus.ProtocolProcessing:
                // Protocol stage 100 maps to 5, and 50 maps to 2.5.
                return progress / 100d * ProtocolEndProgress;
            case ProgressStatus.MediaCopy:
                // Media stage 50 maps to 5 + 0.5 × 94 = 52.
                return ProtocolEndProgress + progress / 100d * MediaCopySpanProgress;
            case ProgressStatus.Finish:
                return 100d;
            default:
                // Transcoding and Failed pass the stage value through unchanged.
                return progress;
        }
    }

    /// <summary>
    /// 素材文件存在且可读，fileSize 为其大小
    /// </summary>
    public static bool CheckSourceFileValid(string sourceFile, out long fileSize)
    {
        fileSize = 0;
        try
        {
            // FileShare.ReadWrite lets the check succeed on a file that another process still has
            // open for writing. The stream is used only to read Length and is closed on return.
            using var stream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fileSize = stream.Length;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors become false; other exceptions, such as those from a
            // malformed path, reach the caller.
            NLogHelper.LogWarn(LogModuleType.Program, $"CheckSourceFileValid {sourceFile}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// 取不到的素材：文件不在为 SourceMissing，在但读不出为 SourceUnreadable
    /// </summary>
    public static ExportErrorCode ClassifyUnavailableSource(string sourceFile)
    {
        return File.Exists(sourceFile) ? ExportErrorCode.SourceUnreadable : ExportErrorCode.SourceMissing;
    }

    /// <summary>
    /// 目标盘的可用空间（加上将被覆盖的同名文件）够放 fileSize 字节
    /// </summary>
    public static bool CheckTargetSpaceEnough(string destFile, long fileSize)
    {
        string fullPath = Path.GetFullPath(destFile);
        // The copy truncates any existing file at the target, so that file's length counts as free
        // space: 100 MB free plus a 50 MB old file covers a 120 MB copy.
        long reclaimable = File.Exists(fullPath) ? new FileInfo(fullPath).Length : 0;
        // DriveInfo is built from the root of the full path, so a relative destFile is first
        // resolved against the current directory.
        return new DriveInfo(Path.GetPathRoot(fullPath)!).AvailableFreeSpace + reclaimable >= fileSize;
    }

    /// <summary>
    /// 再次导出时，目标已有大小与 MD5 都相同的文件则不再拷贝
    /// </summary>
    public static bool ShouldSkipMediaCopy(string sourceFile, string destFile)
    {
        // Sizes are compared first so that MD5 is computed only for files of equal length. A
        // missing target always means the file is copied.
        if (!File.Exists(destFile) || new FileInfo(destFile).Length != new FileInfo(sourceFile).Length)
        {
            return false;
        }
        string sourceMd5 = FileManager.GetMD5WithFilePath(sourceFile);
        // A null source hash means the file could not be hashed, and the copy is not skipped.
        return sourceMd5 != null && sourceMd5 == FileManager.GetMD5WithFilePath(destFile);
    }

    /// <summary>
    /// 拷贝文件，progress 报本文件的百分比（0–100）。取消或失败时删去拷了一半的目标文件。
    /// </summary>
    public static ResultStatus CopyFileToDesPath(string sourceFile, string destFile, Action<double> progress, CancellationToken cancellationToken)
    {
        try
        {
            // The target folder is created first so that FileMode.Create below does not fail on a
            // missing directory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destFile))!);
            bool canceled = false;
            using (var source = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var dest = new FileStream(destFile, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[CopyBufferSize];
                long total = source.Length;
                long copied = 0;
                int read;
                // The token is checked before every read, and the result is kept in canceled so
                // the code after the using blocks knows why the loop ended. A zero-length source
                // reads 0 at once, so the division by total is never reached.
                while (!(canceled = cancellationToken.IsCancellationRequested) && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    dest.Write(buffer, 0, read);
                    copied += read;
                    // Reports the percent of this file copied: 3 MiB of a 4 MiB file reports 75.
                    progress?.Invoke(copied * 100d / total);
                }
            }
            // The streams are closed by this point, which lets File.Delete remove the target. A
            // cancel noticed after the last chunk, but before the final empty read, still deletes
            // the complete copy and reports Canceled.
            if (canceled)
            {
                File.Delete(destFile);
                return ResultStatus.Canceled;
            }
            return ResultStatus.Success;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            NLogHelper.LogError(LogModuleType.Program, $"CopyFileToDesPath {sourceFile} -> {destFile} failed", ex);
            // The failure may happen before the target was created, so the delete is guarded by
            // File.Exists.
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
            }
            return ResultStatus.Failed;
        }
    }
}
