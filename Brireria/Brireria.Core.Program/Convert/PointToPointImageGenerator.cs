/*
 * Renders text widgets to image files for point-to-point publishing and locates the cached
 * results. The render function is injected, with PreviewRenderer.GrabText as the default.
 * CaptureBatch runs the jobs one by one. ResolvePrimaryCachePath and HasGrabTextCache accept
 * either the single image or the first page of a multi-page render.
 */
using AppPreviewCore;
using Brireria.Base.Log;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Brireria.Core.Program.Convert
{
    /// <summary>
    /// 点对点发布的文字生图：由预览渲染器把文字内容画成图片，写入文字图片缓存
    /// （主图 {uuid}.png，多页时 {uuid}_000.png、{uuid}_001.png…）
    /// </summary>
    public class PointToPointImageGenerator
    {
        /// <summary>
        /// Receives the content JSON, the output path and the font files. A return value of 0 means
        /// success, and any other code is logged.
        /// </summary>
        private readonly Func<string, string, IReadOnlyCollection<string>, int> _grabText;

        /// <summary>
        /// Internal, so only this assembly, or one it grants access to, can pass in another render
        /// function.
        /// </summary>
        internal PointToPointImageGenerator(Func<string, string, IReadOnlyCollection<string>, int> grabText)
        {
            _grabText = grabText;
        }

        /// <summary>
        /// 使用预览渲染器生图
        /// </summary>
        public static PointToPointImageGenerator CreateDefault()
        {
            return new PointToPointImageGenerator(PreviewRenderer.GrabText);
        }

        /// <summary>
        /// 依次生成每个任务的图片；某个任务失败只记日志，其余照常
        /// </summary>
        public void CaptureBatch(List<(string type, Guid widgetUuid, string outPath, string contentJson)> jobs, string sn, CancellationToken cancellationToken, HashSet<string> fontFiles)
        {
            // Jobs run in list order. The type field of a job is not read here.
            foreach (var job in jobs)
            {
                // Cancellation is checked before each job. Once it throws, the remaining jobs are
                // skipped and files already written stay on disk.
                cancellationToken.ThrowIfCancellationRequested();
                // The output folder is created before rendering. CreateDirectory does nothing when
                // it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(job.outPath)!);
                int code = _grabText(job.contentJson, job.outPath, fontFiles);
                if (code != 0)
                {
                    NLogHelper.LogWarn(LogModuleType.UI, $"[P2P-GrabText] 生图失败 SN={sn} Uuid={job.widgetUuid} code={code}");
                }
            }
        }

        public static bool HasGrabTextCache(string outPath)
        {
            // For example, for "cache/abc.png" this is true when abc.png or abc_000.png exists.
            return ResolvePrimaryCachePath(outPath) != null;
        }

        /// <summary>
        /// 缓存的主图：请求的文件存在时即为它，否则为同目录的第一页 {名}_000{扩展名}，都没有时为 null
        /// </summary>
        public static string ResolvePrimaryCachePath(string requestedPath)
        {
            if (File.Exists(requestedPath))
            {
                return requestedPath;
            }
            // For example, "cache/abc.png" becomes "cache/abc_000.png". Only page 000 is checked.
            string firstPage = Path.Combine(Path.GetDirectoryName(requestedPath) ?? string.Empty,
                Path.GetFileNameWithoutExtension(requestedPath) + "_000" + Path.GetExtension(requestedPath));
            return File.Exists(firstPage) ? firstPage : null;
        }
    }
}
