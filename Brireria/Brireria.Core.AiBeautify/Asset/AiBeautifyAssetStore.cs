/*
 * Keeps AI beautify assets on disk under one root: font and image folders, page PNGs named by the
 * MD5 of their content, and one folder per playlist and page. Page output is built first in a
 * sibling folder ending in .tmp (PrepareTempPageDir). CommitTempPageDir then moves any existing
 * page folder to .bak, renames the temp folder into place, carries the previous result.json over,
 * and moves .bak back if the swap throws. Renames retry transient IO and access errors, and when
 * retries run out the store logs the files it could not open exclusively.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Brireria.Base.Log;

namespace Brireria.Core.AiBeautify.Asset;

public sealed class AiBeautifyAssetStore
{
    public const string RootFolderName = "aiBeautify";
    public const string TempDirSuffix = ".tmp";

    /// <summary>
    /// ReleasePageImageIfOrphan deletes only when the reported count is at or below this, so a
    /// count of 0 (or a negative one) deletes the file and 1 keeps it.
    /// </summary>
    private const int OrphanRemainingRowCount = 0;
    /// <summary>
    /// Length of an MD5 digest written as hex: 16 bytes at two characters each.
    /// </summary>
    private const int Md5LowerHexLength = 32;

    private readonly string _root;

    /// <summary>
    /// Defaults for the public CommitTempPageDir overload. With 3 attempts and 500 ms pauses, a
    /// rename that keeps failing pauses twice, about 1000 ms in all, before it throws.
    /// </summary>
    private const int CommitRetryMaxAttempts = 3;
    private const int CommitRetryIntervalMs = 500;

    public AiBeautifyAssetStore(string? rootPath = null)
    {
        // A null, empty or whitespace rootPath falls back to the aiBeautify folder under the
        // shared config folder.
        _root = string.IsNullOrWhiteSpace(rootPath)
            ? Path.Combine(Config.CommonFolderHelper.ConfigFolder,RootFolderName)
            : rootPath;

        // The fixed subfolders are created here so the other methods can assume they exist;
        // CreateDirectory does nothing for folders already present.
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(FontsDir);
        Directory.CreateDirectory(ImagesDir);
        Directory.CreateDirectory(PageImagesDir);

        NLogHelper.LogDebug(LogModuleType.AiBeautify, $"【AiBeautify】AssetStore root={_root}");
    }

    public string Root => _root;

    public string FontsDir => Path.Combine(_root, "fonts");
    public string ImagesDir => Path.Combine(_root, "images");
    public string PageImagesDir => Path.Combine(_root, "pageImages");

    public string PageImagePath(string md5LowerHex) =>
        Path.Combine(PageImagesDir, NormalizeMd5LowerHex(md5LowerHex) + ".png");

    /// <summary>
    /// Page folders sit directly under the root, beside fonts, images and pageImages, as
    /// root/playlist/page.
    /// </summary>
    public string PageDir(string playListUuid, string pageUuid) =>
        Path.Combine(_root, playListUuid, pageUuid);

    /// <summary>
    /// The temp folder is a sibling of the page folder, for example root/pl/page.tmp, so committing
    /// is a rename within the same parent.
    /// </summary>
    public string PageTempDir(string playListUuid, string pageUuid) =>
        Path.Combine(_root, playListUuid, pageUuid + TempDirSuffix);

    public string IndexHtmlPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "index.html");

    public string LayersJsonPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "layers.json");

    public string ResultJsonPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageDir(playListUuid, pageUuid), "result.json");

    public string TempIndexHtmlPath(string playListUuid, string pageUuid) =>
        Path.Combine(PageTempDir(playListUuid, pageUuid), "index.html");

    public string PrepareTempPageDir(string playListUuid, string pageUuid)
    {
        string tempDir = PageTempDir(playListUuid, pageUuid);
        // A leftover temp folder from an earlier, uncommitted run is removed, so the caller starts
        // from an empty folder.
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, recursive: true);

        Directory.CreateDirectory(tempDir);
        NLogHelper.LogDebug(LogModuleType.AiBeautify,
            $"【AiBeautify】PrepareTempPageDir pl={playListUuid} page={pageUuid}");
        return tempDir;
    }

    public void WriteResultJson(string playListUuid, string pageUuid, string resultDataJson)
    {
        string pageDir = PageDir(playListUuid, pageUuid);
        Directory.CreateDirectory(pageDir);
        string path = ResultJsonPath(playListUuid, pageUuid);
        // The text goes to a .writing file next to the target, which is then copied over
        // result.json and deleted. Null text writes an empty file.
        string writingPath = path + ".writing";
        File.WriteAllText(writingPath, resultDataJson ?? string.Empty);
        File.Copy(writingPath, path, overwrite: true);
        File.Delete(writingPath);
        NLogHelper.LogDebug(LogModuleType.AiBeautify,
            $"【AiBeautify】WriteResultJson pl={playListUuid} page={pageUuid} bytes={(resultDataJson ?? string.Empty).Length}");
    }

    /// <summary>
    /// 把美化结果从 tmp 落到 final：
    ///   1) 暂存 final 中已有的 result.json；
    ///   2) final 存在时先 move final → bak；
    ///   3) 再 move tmp → final（<b>带瞬态失败重试</b>），并把暂存的 result.json 拷回 final；
    ///   4) 全成功后删 bak；失败时尝试把 bak 挪回 final。
    /// </summary>
    public bool CommitTempPageDir(string playListUuid, string pageUuid)
    {
        return CommitTempPageDir(playListUuid, pageUuid, CommitRetryMaxAttempts, CommitRetryIntervalMs);
    }

    /// <summary>
    /// 重载：测试可注入快速睡眠值（产线固定 500 ms × 3 次 = 约 1 s 总）。
    /// </summary>
    public bool CommitTempPageDir(string playListUuid, string pageUuid, int maxAttempts, int intervalMs)
    {
        string tempDir = PageTempDir(playListUuid, pageUuid);
        string finalDir = PageDir(playListUuid, pageUuid);

        // Only this check and the index.html check below return false; any later failure is
        // rethrown.
        if (!Directory.Exists(tempDir))
        {
            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir missing tmp pl={playListUuid} page={pageUuid}");
            return false;
        }

        string tempIndex = Path.Combine(tempDir, "index.html");
        if (!File.Exists(tempIndex))
        {
            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir missing index.html pl={playListUuid} page={pageUuid}");
            return false;
        }

        // 先把 final 中已有的 result.json 暂存，落盘后再拷回 final。
        string? resultScratch = null;
        // This is result.json in the final folder, which is about to be moved to .bak. It is
        // copied to a fresh file from Path.GetTempFileName so it can be put back into the new
        // final folder.
        string resultInTempForNow = Path.Combine(finalDir, "result.json");
        if (File.Exists(resultInTempForNow))
        {
            resultScratch = Path.GetTempFileName();
            File.Copy(resultInTempForNow, resultScratch, overwrite: true);
        }

        // A stale .bak from an earlier commit is removed, since Directory.Move onto an existing
        // folder fails.
        string bakDir = finalDir + ".bak";
        if (Directory.Exists(bakDir))
            Directory.Delete(bakDir, recursive: true);

        // A non-positive attempt count still makes one try, and a negative interval becomes no
        // pause.
        int attempts = Math.Max(1, maxAttempts);
        int interval = Math.Max(0, intervalMs);

        // final 已存在时先挪到 bak。
        if (Directory.Exists(finalDir))
        {
            // This move runs before the try block, so a failure here propagates directly, with the
            // temp and final folders still where they were.
            RenameWithTransientRetry(finalDir, bakDir, "final2bak",
                playListUuid, pageUuid, attempts, interval);
        }

        try
        {
            // The playlist folder is created in case the page was never committed before and its
            // parent does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(finalDir)!);
            RenameWithTransientRetry(tempDir, finalDir, "tmp2final",
                playListUuid, pageUuid, attempts, interval);

            // 把暂存的 result.json 拷回 final
            if (resultScratch != null)
            {
                // The stashed copy overwrites any result.json that came with the temp folder, so
                // the previous result survives the commit.
                File.Copy(resultScratch, Path.Combine(finalDir, "result.json"), overwrite: true);
                File.Delete(resultScratch);
                resultScratch = null;
            }

            // The backup is deleted only once the new folder and result.json are in place; until
            // then it is the rollback source.
            if (Directory.Exists(bakDir))
                Directory.Delete(bakDir, recursive: true);

            NLogHelper.LogInfo(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir ok pl={playListUuid} page={pageUuid}");
            return true;
        }
        catch (Exception ex)
        {
            // If the tmp2final move failed, finalDir is absent and the old folder returns from
            // .bak. If the failure came later, finalDir exists and .bak is left where it is.
            NLogHelper.LogError(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir exception pl={playListUuid} page={pageUuid}", ex);
            // 兜底：若 final 没建起来，尝试把 bak 挪回去
            if (!Directory.Exists(finalDir) && Directory.Exists(bakDir))
            {
                try
                {
                    RenameWithTransientRetry(bakDir, finalDir, "bak2final",
                        playListUuid, pageUuid, attempts, interval);
                }
                catch (Exception rollbackEx)
                {
                    NLogHelper.LogError(LogModuleType.AiBeautify,
                        $"【AiBeautify】CommitTempPageDir rollback failed pl={playListUuid} page={pageUuid} hResult=0x{rollbackEx.HResult:X8} {rollbackEx.GetType().Name}:{rollbackEx.Message}",
                        rollbackEx);
                }
            }
            // The scratch file is removed on failure too, and errors while deleting it are ignored
            // so the original exception is the one rethrown.
            if (resultScratch != null && File.Exists(resultScratch))
            {
                try { File.Delete(resultScratch); } catch { }
            }
            // The exception is rethrown with its original stack, so callers see the failure rather
            // than a false result.
            throw;
        }
    }

    /// <summary>
    /// 单次 Directory.Move 重试封装：仅对 <see cref="IsTransientRenameFailure"/> 判定为瞬态的异常重试，次数耗尽后记录明细并抛出。
    /// </summary>
    /// <param name="sourceDir">源目录。</param>
    /// <param name="destDir">目标目录。</param>
    /// <param name="phase">诊断阶段（用于日志）。</param>
    /// <param name="playListUuid">PL（日志）。</param>
    /// <param name="pageUuid">页（日志）。</param>
    /// <param name="maxAttempts">最大尝试次数（含首次）。</param>
    /// <param name="intervalMs">两次尝试之间的间隔（ms）。</param>
    private void RenameWithTransientRetry(string sourceDir, string destDir, string phase,
        string playListUuid, string pageUuid, int maxAttempts, int intervalMs)
    {
        // Clamped here as well, so this method works on its own whatever values it is given;
        // attempt counts from 1, including the first try.
        int attempts = Math.Max(1, maxAttempts);
        int interval = Math.Max(0, intervalMs);
        int attempt = 1;
        while (true)
        {
            try
            {
                // Trace with 3 attempts: transient failures on attempts 1 and 2 log a warning and
                // sleep. A transient failure on attempt 3 fails the first filter (3 < 3 is false)
                // and reaches the exhausted handler. Non-transient exceptions match neither filter
                // and leave at once, unlogged here.
                Directory.Move(sourceDir, destDir);
                if (attempt > 1)
                {
                    NLogHelper.LogInfo(LogModuleType.AiBeautify,
                        $"【AiBeautify】CommitTempPageDir CommitRetry ok phase={phase} after {attempt - 1} retry pl={playListUuid} page={pageUuid}(瞬时锁已自愈)");
                }
                return;
            }
            catch (Exception ex) when (attempt < attempts && IsTransientRenameFailure(ex))
            {
                NLogHelper.LogWarn(LogModuleType.AiBeautify,
                    $"【AiBeautify】CommitTempPageDir CommitRetry phase={phase} attempt={attempt} 瞬态失败将重试 pl={playListUuid} page={pageUuid} hResult=0x{ex.HResult:X8} {ex.GetType().Name}:{ex.Message}");
                Thread.Sleep(interval);
            }
            catch (Exception ex) when (IsTransientRenameFailure(ex))
            {
                // 耗尽次数：明细日志帮助排查锁来源
                bool srcExists = Directory.Exists(sourceDir);
                // For final2bak the destination is the backup itself; for tmp2final and bak2final
                // the destination is the final folder, whose backup is that path plus .bak.
                bool destExists = Directory.Exists(destDir);
                bool bakExists = Directory.Exists(phase == "final2bak" ? destDir : destDir + ".bak");
                NLogHelper.LogError(LogModuleType.AiBeautify,
                    $"【AiBeautify】CommitTempPageDir CommitRetry 耗尽 phase={phase} attempt={attempt} pl={playListUuid} page={pageUuid} " +
                    $"srcExists={srcExists} destExists={destExists} bakExists={bakExists} " +
                    $"hResult=0x{ex.HResult:X8} {ex.GetType().Name}:{ex.Message.Replace('\r', ' ').Replace('\n', ' ')}", ex);
                // The probe inspects the source folder, the one that could not be moved.
                LogLockProbe(playListUuid, pageUuid, sourceDir);
                throw;
            }
            attempt++;
        }
    }

    /// <summary>
    /// 判定是否为「可重试」的瞬态失败：IOException 与 UnauthorizedAccessException，但「目录非空」与「目标已存在」除外。
    /// </summary>
    /// <param name="ex">捕获的异常。</param>
    private static bool IsTransientRenameFailure(Exception ex)
    {
        if (ex is IOException or UnauthorizedAccessException)
        {
            // These two codes arrive as IOException but are not retried, so such a failure matches
            // neither catch filter and is thrown on its first attempt.
            return ex.HResult != unchecked((int)0x80070091)         // 目录非空
                && ex.HResult != unchecked((int)0x800700B7);         // 目标已存在
        }
        return false;
    }

    /// <summary>
    /// 粗探针：遍历源目录下全部文件，尝试以独占模式打开，收集异常的 HResult，帮助诊断 rename 失败的来源。
    /// </summary>
    private static void LogLockProbe(string playListUuid, string pageUuid, string tempDir)
    {
        // Any failure of the probe itself is logged as a warning and swallowed, so the caller's
        // original exception is the one that surfaces.
        try
        {
            if (!Directory.Exists(tempDir)) return;
            var lockedFiles = new List<string>();
            // Every file in the whole tree is opened for read with FileShare.None. Each open that
            // throws is recorded with the file name and HResult; the file count is logged
            // alongside.
            string[] all = Directory.GetFiles(tempDir, "*", SearchOption.AllDirectories);
            foreach (string file in all)
            {
                try
                {
                    using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        // 仅尝试独占打开以探测占用
                    }
                }
                catch (Exception fileEx)
                {
                    lockedFiles.Add($"{Path.GetFileName(file)}(0x{fileEx.HResult:X8} {fileEx.GetType().Name}:{fileEx.Message})");
                }
            }
            NLogHelper.LogError(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir CommitRetry 锁探针 pl={playListUuid} page={pageUuid} " +
                $"files={all.Length} locked=[{string.Join("; ", lockedFiles)}]");
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn(LogModuleType.AiBeautify,
                $"【AiBeautify】CommitTempPageDir CommitRetry 锁探针自身失败 pl={playListUuid} page={pageUuid} {ex.GetType().Name}:{ex.Message}");
        }
    }

    public void DeletePageDir(string playListUuid, string pageUuid)
    {
        // Both the committed folder and any pending .tmp sibling are removed, and missing ones are
        // skipped. The .bak folder is not touched.
        string finalDir = PageDir(playListUuid, pageUuid);
        if (Directory.Exists(finalDir))
            Directory.Delete(finalDir, recursive: true);

        string tempDir = PageTempDir(playListUuid, pageUuid);
        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, recursive: true);

        NLogHelper.LogDebug(LogModuleType.AiBeautify,
            $"【AiBeautify】DeletePageDir pl={playListUuid} page={pageUuid}");
    }

    /// <summary>
    /// 将某页目录复制到新 pl/page（仅复制 final 目录，不含 ".tmp"）。目标目录若已存在则先删除再复制整棵树。
    /// </summary>
    public void CopyPageDir(string oldPlayListUuid, string oldPageUuid, string newPlayListUuid, string newPageUuid)
    {
        // A missing source is only logged and the method returns without error. An existing
        // destination is replaced entirely, not merged.
        string sourceDir = PageDir(oldPlayListUuid, oldPageUuid);
        if (!Directory.Exists(sourceDir))
        {
            NLogHelper.LogDebug(LogModuleType.AiBeautify,
                $"【AiBeautify】CopyPageDir skip missing src pl={oldPlayListUuid} page={oldPageUuid}");
            return;
        }

        string destDir = PageDir(newPlayListUuid, newPageUuid);
        if (Directory.Exists(destDir))
            Directory.Delete(destDir, recursive: true);

        CopyDirectoryRecursive(sourceDir, destDir);
        NLogHelper.LogInfo(LogModuleType.AiBeautify,
            $"【AiBeautify】CopyPageDir ok {oldPlayListUuid}/{oldPageUuid} -> {newPlayListUuid}/{newPageUuid}");
    }

    /// <summary>
    /// 递归拷贝整棵目录树（含子目录）。跳过以 ".tmp" 结尾的子目录，避免把尚未提交的临时目录拷进新 pl/page。
    /// </summary>
    private static void CopyDirectoryRecursive(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (string file in Directory.GetFiles(sourceDir))
        {
            string name = Path.GetFileName(file);
            // Files at each level are copied before recursing, overwriting any same-named file in
            // the destination.
            File.Copy(file, Path.Combine(destDir, name), overwrite: true);
        }

        foreach (string subDir in Directory.GetDirectories(sourceDir))
        {
            string name = Path.GetFileName(subDir);
            if (name.EndsWith(TempDirSuffix, StringComparison.OrdinalIgnoreCase))
                continue; // 跳过临时目录
            CopyDirectoryRecursive(subDir, Path.Combine(destDir, name));
        }
    }

    public string WritePageImageFromFile(string sourcePngAbsolutePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePngAbsolutePath))
            throw new ArgumentException("源 PNG 路径为空。", nameof(sourcePngAbsolutePath));

        // The source path is made absolute before it is checked and hashed.
        string sourceFull = Path.GetFullPath(sourcePngAbsolutePath);
        if (!File.Exists(sourceFull))
            throw new FileNotFoundException("源 PNG 不存在。", sourceFull);

        // The file name is the MD5 of the content, so identical PNGs from different sources map to
        // one file, and an existing copy is reused without writing.
        string md5 = ComputeFileMd5LowerHex(sourceFull);
        string destPath = PageImagePath(md5);
        EnsurePathUnderPageImages(destPath);

        if (File.Exists(destPath))
        {
            NLogHelper.LogDebug(LogModuleType.AiBeautify,
                $"【AiBeautify】WritePageImage reuse md5={md5}");
            return md5;
        }

        Directory.CreateDirectory(PageImagesDir);
        string writingPath = destPath + ".writing";
        // The file is written only when no PNG with this MD5 exists yet, and it goes through a
        // .writing copy before taking the final name.
        File.Copy(sourceFull, writingPath, overwrite: true);
        File.Copy(writingPath, destPath, overwrite: true);
        File.Delete(writingPath);
        NLogHelper.LogInfo(LogModuleType.AiBeautify,
            $"【AiBeautify】WritePageImage ok md5={md5}");
        // The MD5 is returned so the caller can find the file again through PageImagePath.
        return md5;
    }

    public void ReleasePageImageIfOrphan(string md5LowerHex, int remainingRowCount)
    {
        // A blank MD5 is ignored rather than rejected, while a non-blank malformed one throws from
        // NormalizeMd5LowerHex.
        if (string.IsNullOrWhiteSpace(md5LowerHex))
            return;

        // The caller supplies how many rows still use the image; CountByPageImageMd5 in the
        // repository counts active rows with a given MD5.
        if (remainingRowCount > OrphanRemainingRowCount)
            return;

        string path = PageImagePath(md5LowerHex);
        EnsurePathUnderPageImages(path);
        if (!File.Exists(path))
            return;

        File.Delete(path);
        NLogHelper.LogInfo(LogModuleType.AiBeautify,
            $"【AiBeautify】ReleasePageImage orphan deleted md5={NormalizeMd5LowerHex(md5LowerHex)}");
    }

    private static string ComputeFileMd5LowerHex(string absolutePath)
    {
        using FileStream stream = File.OpenRead(absolutePath);
        // The hex string is lowercased so it has the same form NormalizeMd5LowerHex produces for
        // file names.
        byte[] hash = MD5.HashData(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string NormalizeMd5LowerHex(string md5LowerHex)
    {
        // For example " 0123456789ABCDEF0123456789ABCDEF " is trimmed and lowercased and passes.
        // Anything that is not exactly 32 characters of 0-9 and a-f throws.
        string t = md5LowerHex.Trim().ToLowerInvariant();
        if (t.Length != Md5LowerHexLength)
            throw new ArgumentException("MD5 须为 32 位 hex。", nameof(md5LowerHex));
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
            if (!ok)
                throw new ArgumentException("MD5 含非法字符。", nameof(md5LowerHex));
        }

        return t;
    }

    private void EnsurePathUnderPageImages(string absoluteCandidate)
    {
        string full = Path.GetFullPath(absoluteCandidate);
        // The root gets exactly one trailing separator before the prefix test, so a sibling such
        // as pageImagesX/a.png is not inside pageImages. Case is ignored in the comparison.
        string root = Path.GetFullPath(PageImagesDir).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        bool under = full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        if (!under)
            throw new InvalidOperationException("pageImages 路径越界。");
    }
}
