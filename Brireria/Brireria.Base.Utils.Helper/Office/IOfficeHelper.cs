/*
 * Turns Office and PDF sources into PNG pages: implementers supply GetImages and
 * ParameterVerification, and they share the static helpers declared here. Images come from the
 * clipboard (a metafile or a bitmap, each read on its own STA thread), from an image file on disk,
 * or from PdfiumViewer page renders. CompressClipboardImage and CompressImageFile scale an image
 * to a fixed width. GetImagesByImage and MergeAndSplitImagesByStream cut or join images into
 * numbered page PNGs in an output folder. The only shared state is a once-per-process flag for the
 * environment log, which is set atomically; failures are logged through NLogHelper and returned as
 * false or a result code, or thrown.
 */
using PdfiumViewer;
using Brireria.Base.IntPtrExtensions;
using Brireria.Base.Log;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Color = System.Drawing.Color;

namespace Brireria.Base.Utils.Helper.Office
{
    public interface IOfficeHelper
    {
        /// <summary>
        /// The unchecked cast stores this hex literal, which is larger than int.MaxValue, as its
        /// negative two's-complement int value, so it can be held in an int constant.
        /// </summary>
        public const int OfflineAndWpsNotInstalledExcetionCode = unchecked((int)0x80040154);
        /// <summary>
        /// File name of the header slice that GetImagesByImage writes before the numbered slices.
        /// </summary>
        private const string HEAD = "Head.png";

        private const int EnvSnapshotNotLogged = 0;
        private const int EnvSnapshotLogged = 1;
        /// <summary>
        /// Kept as an int rather than a bool so that Interlocked.Exchange can flip it from 0 to 1
        /// atomically; it is never reset.
        /// </summary>
        private static int _officeEnvSnapshotLogged = EnvSnapshotNotLogged;

        private const int SM_REMOTESESSION = 0x1000;

        /// <summary>
        /// Win32 call; with SM_REMOTESESSION it returns nonzero when the process runs in a remote
        /// desktop session.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        /// <summary>
        /// 获取转图结果
        /// </summary>
        /// <param name="filePath">输入文件地址</param>
        /// <param name="outputPath">输出文件夹</param>
        /// <param name="outputImages">图片列表</param>
        /// <param name="conversionParameters">转换参数</param>
        /// <returns></returns>
        OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages, IOfficeConversionParameters conversionParameters);

        /// <summary>
        /// 参数校验
        /// </summary>
        /// <param name="filePath">输入文件地址</param>
        /// <param name="outputPath">输出文件夹</param>
        /// <param name="conversionParameters">转换参数</param>
        /// <param name="officeHelperResultCode">输出结果</param>
        /// <returns></returns>
        bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode);

        /// <summary>
        /// 返回当前剪贴板的格式列表（诊断用，失败时记录到日志帮助判断 EMF 降级原因）。
        /// </summary>
        private static string GetClipboardFormatsForDiagnosis()
        {
            // Never throws: any read failure becomes a text marker. A diagnostic call inside a
            // catch or warn path therefore can't replace the original problem with a new
            // exception.
            try
            {
                var data = Clipboard.GetDataObject();
                if (data == null) return "<DataObject为null>";
                var formats = data.GetFormats();
                return formats.Length == 0 ? "<空>" : string.Join(",", formats);
            }
            catch (Exception ex)
            {
                return "<读取异常:" + ex.Message + ">";
            }
        }

        /// <summary>
        /// 记录一次 Office 转图所用 Excel/WPS 的版本、构建号、是否远程会话，便于复现机器间截图差异。
        /// 使用 GetSystemMetrics(SM_REMOTESESSION) 做会话级判定。
        /// 每进程只记录一次，避免每次转图刷屏。
        /// </summary>
        public static void LogOfficeEnvironmentSnapshotOnce(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            // Only the first caller gets the old value 0 back and goes on; every later or
            // concurrent caller sees 1 and returns. The flag is set before logging, so a snapshot
            // that fails is not retried.
            if (Interlocked.Exchange(ref _officeEnvSnapshotLogged, EnvSnapshotLogged) == EnvSnapshotLogged) return;

            try
            {
                string excelVersion;
                string excelBuild;
                // Only COMException is caught here, so a failed Excel property read still lets the
                // remote-session and OS fields be logged.
                try
                {
                    excelVersion = excelApp.Version ?? "<null>";
                    excelBuild = excelApp.Build.ToString();
                }
                catch (COMException ex)
                {
                    excelVersion = $"<读取失败:{ex.ErrorCode}>";
                    excelBuild = "<读取失败>";
                }

                bool isRemoteSession = GetSystemMetrics(SM_REMOTESESSION) != 0;

                NLogHelper.LogInfo($"Office转图环境快照(每进程一次): ExcelVersion={excelVersion}, ExcelBuild={excelBuild}, " +
                                   $"IsRemoteSession={isRemoteSession}, OsVersion={Environment.OSVersion.VersionString}, " +
                                   $"Is64BitProcess={Environment.Is64BitProcess}");
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn("Office转图环境快照记录失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 参数校验
        /// </summary>
        /// <param name="filePath">输入文件地址</param>
        /// <param name="outputPath">输出文件夹</param>
        /// <param name="conversionParameters">转换参数</param>
        /// <param name="officeHelperResultCode">输出结果</param>
        /// <returns></returns>
        protected static bool ParameterVerificationCommon(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
        {
            // Only makes sure the output folder exists; CreateDirectory does nothing if it already
            // exists. filePath and conversionParameters are not examined, so a true result says
            // nothing about them.
            officeHelperResultCode = OfficeHelperResultCode.Success;
            try
            {
                Directory.CreateDirectory(outputPath);
            }
            catch (Exception ex)
            {
                NLogHelper.LogDebug("IOfficeHelper ParameterVerificationCommon Exception:" + ex.Message + "\n" + ex.StackTrace);
                officeHelperResultCode = OfficeHelperResultCode.CreateOutputPathFailed;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取剪贴板里的图像
        /// </summary>
        /// <returns></returns>
        protected static bool GetImageByClipboard(string outputFilePath)
        {
            var result = false;
            // Clipboard access in Windows Forms needs an STA thread. The work runs on a new STA
            // thread, and Join makes the call synchronous; result is passed back through the
            // closure.
            Thread thread = new Thread(() =>
            {
                try
                {
                    var data = Clipboard.GetDataObject();
                    // Exits with false if the clipboard holds no metafile picture format; the
                    // clipboard is left untouched on this and every other failure path.
                    if (data == null || !data.GetDataPresent(DataFormats.MetafilePict))
                    {
                        return;
                    }
                    data.GetData(DataFormats.MetafilePict);

                    // Gets the enhanced metafile through ClipboardMetafileHelper; a null return
                    // means false.
                    using (var metafile = ClipboardMetafileHelper.GetEnhMetafileOnClipboard(IntPtr.Zero))
                    {
                        if (metafile == null) return;

                        // 以整数像素创建 Bitmap，先填白底，再 DrawImage 绘制 Metafile。
                        Int32 width = metafile.Width;
                        Int32 height = metafile.Height;

                        // The guard matters because a Bitmap with a zero or negative dimension
                        // can't be created.
                        if (width <= 0 || height <= 0)
                        {
                            NLogHelper.LogInfo($"GetImageByClipboard invalid metafile size {width}x{height}");
                            return;
                        }

                        using (var bmp = new System.Drawing.Bitmap(width, height))
                        {
                            using (var g = System.Drawing.Graphics.FromImage(bmp))
                            {
                                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                                // White is painted first so that any part the metafile leaves
                                // undrawn comes out white in the saved file instead of
                                // transparent.
                                g.FillRectangle(System.Drawing.Brushes.White, 0, 0, width, height);
                                g.DrawImage(metafile, 0, 0, width, height);
                            }
                            bmp.Save(outputFilePath);

                            // 清空剪贴板，确保下一次取图是干净的
                            Clipboard.Clear();
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    NLogHelper.LogError("GetImageByClipboard failed", ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        /// <summary>
        /// 从剪贴板原封不动地保存位图原图（尺寸不变）。
        /// </summary>
        protected static bool SaveClipboardImageOriginalPng(string outputFilePath)
        {
            bool result = false;
            var thread = new Thread(() =>
            {
                try
                {
                    // Unlike GetImageByClipboard, this path reads the bitmap form of the
                    // clipboard, and it saves it as PNG at its own size without redrawing.
                    if (!Clipboard.ContainsImage())
                    {
                        NLogHelper.LogWarn("SaveClipboardImageOriginalPng: 剪贴板无图像数据, formats=[" + GetClipboardFormatsForDiagnosis() + "]");
                        return;
                    }
                    using (var img = Clipboard.GetImage())
                    {
                        if (img == null)
                        {
                            NLogHelper.LogWarn("SaveClipboardImageOriginalPng: GetImage 返回 null（声明有位图但转换失败）, formats=[" + GetClipboardFormatsForDiagnosis() + "]");
                            return;
                        }
                        img.Save(outputFilePath, System.Drawing.Imaging.ImageFormat.Png);
                        NLogHelper.LogDebug($"SaveClipboardImageOriginalPng: 成功 {img.Width}x{img.Height}");
                        result = true;
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    NLogHelper.LogError("SaveClipboardImageOriginalPng 保存失败", ex);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return result;
        }

        /// <summary>
        /// 获取剪贴板里的图像并进行压缩
        /// </summary>
        /// <returns></returns>
        public static bool CompressClipboardImage(string outputFilePath, int targetWidth, int targetHeight, out int actualHeight)
        {
            var result = false;
            int height = 0;
            // The thread sets height only after the PNG is saved, so actualHeight stays 0 on every
            // failure path.
            Thread thread = new Thread(() =>
            {
                try
                {
                    if (!Clipboard.ContainsImage())
                    {
                        NLogHelper.LogWarn("CompressClipboardImage: 剪贴板无图像数据, formats=[" + GetClipboardFormatsForDiagnosis() + "]");
                        return;
                    }
                    System.Drawing.Image image = Clipboard.GetImage();
                    if (image == null)
                    {
                        NLogHelper.LogWarn("CompressClipboardImage: GetImage 返回 null（声明有位图但转换失败）, formats=[" + GetClipboardFormatsForDiagnosis() + "]");
                        return;
                    }

                    var originalWidth = image.Width;
                    var originalHeight = image.Height;
                    // targetWidth is checked after the image is loaded; a non-positive width
                    // returns false without writing a file.
                    if (targetWidth <= 0)
                    {
                        NLogHelper.LogInfo("CompressClipboardImage: targetWidth is invalid");
                        result = false;
                        return;
                    }

                    // The output height follows the source ratio at the target width. Example: a
                    // 1000x2000 source with targetWidth 500 gives a ratio of 2.0 and
                    // calculatedHeight 1000.
                    var aspectRatio = (double)originalHeight / originalWidth;
                    int calculatedHeight = (int)(targetWidth * aspectRatio);

                    int finalWidth = targetWidth;
                    int finalHeight;

                    // With no height limit the canvas is 500x1000 in the example above; with
                    // targetHeight 600 it is 500x600, whatever the computed height.
                    if (targetHeight <= 0)
                    {
                        // 调用方未传（<=0）：按原始比例缩放，不加硬约束
                        finalHeight = calculatedHeight;
                        NLogHelper.LogInfo($"CompressClipboardImage 原始尺寸 - Width:{originalWidth} Height:{originalHeight}, " +
                                         $"目标宽度 - {targetWidth}, 未指定高度限制, " +
                                         $"最终尺寸 - Width:{finalWidth} Height:{finalHeight}");
                    }
                    else
                    {
                        // 调用方指定了（>0）：画布高度固定为目标高度
                        finalHeight = targetHeight;
                        NLogHelper.LogInfo($"CompressClipboardImage 原始尺寸 - Width:{originalWidth} Height:{originalHeight}, " +
                                         $"目标尺寸 - Width:{targetWidth} Height:{targetHeight}, " +
                                         $"计算高度 - {calculatedHeight}, " +
                                         $"最终尺寸 - Width:{finalWidth} Height:{finalHeight}");
                    }

                    using (var resized = new System.Drawing.Bitmap(finalWidth, finalHeight))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(resized))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            // The canvas starts transparent, so when targetHeight exceeds
                            // calculatedHeight the band below the drawn image stays transparent.
                            g.Clear(Color.Transparent);

                            // 从原图取出与画布可见高度对应的左上角区域进行绘制，
                            // 可见高度取按比例计算高度与画布高度中的较小者。
                            int visibleHeight = Math.Min(calculatedHeight, finalHeight);
                            // Maps visible output rows back to source rows at the width ratio.
                            // Example: visibleHeight 600, originalWidth 1000, targetWidth 500
                            // gives 1200, so only the top 1200 of 2000 source rows are drawn and
                            // the rest are cropped.
                            int sourceDrawHeight = originalWidth > 0
                                ? (int)((double)(visibleHeight * originalWidth) / targetWidth)
                                : originalHeight;
                            // Clamps the source strip to the real image height in case the
                            // rounding above overshoots.
                            sourceDrawHeight = Math.Min(sourceDrawHeight, originalHeight);

                            g.DrawImage(image,
                                new Rectangle(0, 0, finalWidth, visibleHeight),
                                new Rectangle(0, 0, originalWidth, sourceDrawHeight),
                                GraphicsUnit.Pixel);
                        }
                        resized.Save(outputFilePath, ImageFormat.Png);
                        height = finalHeight;
                    }
                    NLogHelper.LogInfo($"CompressClipboardImage: 图片压缩成功，保存至 {outputFilePath}，高度: {height}px");

                    result = true;
                }
                catch (Exception ex)
                {
                    result = false;
                    NLogHelper.LogError("CompressClipboardImage 生成错误", ex);
                }
            });

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // actualHeight is the canvas height (targetHeight when one was given), not the height
            // of the drawn content.
            actualHeight = height;
            return result;
        }

        /// <summary>
        /// 直接从已保存到磁盘的图片文件做等宽压缩（与 <see cref="CompressClipboardImage"/> 相同的
        /// 左上角可见区域映射 + 固定尺寸；不经剪贴板）。
        /// 供"先落盘原图 → 再统一压缩"的流程使用。
        /// </summary>
        public static bool CompressImageFile(string inputFilePath, string outputFilePath, int targetWidth, int targetHeight, out int actualHeight)
        {
            // Same sizing and cropping as CompressClipboardImage, but it reads a file on the
            // calling thread and needs no clipboard or STA thread.
            actualHeight = 0;
            try
            {
                if (!File.Exists(inputFilePath))
                {
                    NLogHelper.LogInfo("CompressImageFile: input file not found " + inputFilePath);
                    return false;
                }

                // Image.FromFile keeps the input open until the using block ends, and the output
                // is saved inside it.
                using (var image = System.Drawing.Image.FromFile(inputFilePath))
                {
                    var originalWidth = image.Width;
                    var originalHeight = image.Height;
                    if (targetWidth <= 0)
                    {
                        NLogHelper.LogInfo("CompressImageFile: targetWidth is invalid");
                        return false;
                    }

                    // Same arithmetic as the clipboard version: 1000x2000 at width 500 gives
                    // calculatedHeight 1000, a 500x600 canvas for targetHeight 600, and the top
                    // 1200 source rows.
                    var aspectRatio = (double)originalHeight / originalWidth;
                    int calculatedHeight = (int)(targetWidth * aspectRatio);

                    int finalWidth = targetWidth;
                    int finalHeight;

                    if (targetHeight <= 0)
                    {
                        // 调用方未传（<=0）：按原始比例缩放，不加硬约束
                        finalHeight = calculatedHeight;
                        NLogHelper.LogInfo($"CompressImageFile 原始尺寸 - Width:{originalWidth} Height:{originalHeight}, " +
                                         $"目标宽度 - {targetWidth}, 未指定高度限制, " +
                                         $"最终尺寸 - Width:{finalWidth} Height:{finalHeight}");
                    }
                    else
                    {
                        // 调用方指定了（>0）：画布高度固定为目标高度
                        finalHeight = targetHeight;
                        NLogHelper.LogInfo($"CompressImageFile 原始尺寸 - Width:{originalWidth} Height:{originalHeight}, " +
                                         $"目标尺寸 - Width:{targetWidth} Height:{targetHeight}, " +
                                         $"计算高度 - {calculatedHeight}, " +
                                         $"最终尺寸 - Width:{finalWidth} Height:{finalHeight}");
                    }

                    using (var resized = new System.Drawing.Bitmap(finalWidth, finalHeight))
                    {
                        using (var g = System.Drawing.Graphics.FromImage(resized))
                        {
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.Clear(Color.Transparent);

                            // 从原图取出与画布可见高度对应的左上角区域进行绘制，
                            // 可见高度取按比例计算高度与画布高度中的较小者。
                            int visibleHeight = Math.Min(calculatedHeight, finalHeight);
                            int sourceDrawHeight = originalWidth > 0
                                ? (int)((double)(visibleHeight * originalWidth) / targetWidth)
                                : originalHeight;
                            sourceDrawHeight = Math.Min(sourceDrawHeight, originalHeight);

                            g.DrawImage(image,
                                new Rectangle(0, 0, finalWidth, visibleHeight),
                                new Rectangle(0, 0, originalWidth, sourceDrawHeight),
                                GraphicsUnit.Pixel);
                        }
                        resized.Save(outputFilePath, ImageFormat.Png);
                        // Reports the canvas height; on every failure path actualHeight stays 0.
                        actualHeight = finalHeight;
                        NLogHelper.LogInfo($"CompressImageFile: 图片压缩成功，保存至 {outputFilePath}，高度: {actualHeight}px");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("CompressImageFile 生成错误", ex);
                return false;
            }
        }


        /// <summary>
        /// Cuts one image into an optional header PNG followed by equal-height body slices. Pixels
        /// are copied 1:1 with no scaling, and each path is appended to outputImages in order.
        /// </summary>
        protected static void GetImagesByImage(string inputFilePath, string outputPath, List<string> outputImages, int width, int height, int headHeight = 0)
        {
            using (var input = new System.Drawing.Bitmap(inputFilePath))
            {
                // The header is the top headHeight rows at the given width, saved as Head.png.
                // With headHeight 0, no header is made and the slices start at row 0.
                if (headHeight != 0)
                {
                    using (var outputImage = new System.Drawing.Bitmap(width, headHeight))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(outputImage))
                        {
                            graphics.DrawImage(input, new Rectangle(0, 0, width, headHeight), new Rectangle(0, 0, width, headHeight), GraphicsUnit.Pixel);
                        }

                        var outputImagePath = System.IO.Path.Combine(outputPath, IOfficeHelper.HEAD);
                        outputImage.Save(outputImagePath, ImageFormat.Png);
                        outputImages.Add(outputImagePath);
                    }
                }

                // Each slice is height - headHeight rows, starting below the header. Example:
                // input height 2500, height 1000, headHeight 200 gives 800-row slices starting at
                // 200, 1000 and 1800, written as 1.png to 3.png; the next start, 2600, ends the
                // loop.
                for (var i = 0; i * (height - headHeight) + headHeight < input.Height; i++)
                {
                    using (var outputImage = new System.Drawing.Bitmap(width, height - headHeight))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(outputImage))
                        {
                            // Only the last slice can reach past the bottom of the input (1800 to
                            // 2600 in the example); its canvas is cleared to transparent so the
                            // overhang stays empty.
                            if ((i + 1) * (height - headHeight) + headHeight > input.Height)
                            {
                                graphics.Clear(Color.Transparent);
                            }
                            graphics.DrawImage(input, new Rectangle(0, 0, width, height - headHeight), new Rectangle(0, i * (height - headHeight) + headHeight, width, height - headHeight), GraphicsUnit.Pixel);
                        }

                        var outputImagePath = System.IO.Path.Combine(outputPath, $"{i + 1}.png");
                        outputImage.Save(outputImagePath, ImageFormat.Png);
                        outputImages.Add(outputImagePath);
                    }
                }
            }
        }


        /// <summary>
        /// 分割读取存储图片,通用分页算法，支持合并、分割图片
        /// 请不要修改，很容易影响转换图片的质量
        /// </summary>
        /// <param name="sourceImages">源图片路径</param>
        /// <param name="outputPath">输出目录</param>
        /// <param name="outputImages">输出图片列表</param>
        /// <param name="targetWidth">目标宽度</param>
        /// <param name="targetHeight">目标高度</param>
        /// <param name="backgroundColor">背景色</param>
        /// <param name="enableBoundaryFix">是否启用边界修复（比如解决合并，分割时可能产生的截断问题）</param>
        /// <param name="logTag">日志标签</param>
        /// <returns></returns>
        protected static OfficeHelperResultCode MergeAndSplitImagesByStream(
            List<string> sourceImages,
            string outputPath,
            List<string> outputImages,
            int targetWidth,
            int targetHeight,
            Color backgroundColor,
            bool enableBoundaryFix,
            string logTag)
        {
            try
            {
                // An empty list succeeds without writing anything.
                if (sourceImages.Count == 0)
                {
                    NLogHelper.LogInfo($"[{logTag}] 没有源图片需要处理");
                    return OfficeHelperResultCode.Success;
                }

                // These variables persist across output pages, so one source image can be split
                // over several pages. Only one source bitmap is held open at a time.
                int sourceIndex = 0;
                int sourceYOffset = 0;
                int pageIndex = 1;

                // 用于跨图片边界追踪状态
                int currentUsableBoundaryFixHeight = 0;
                bool boundaryFixApplied = false;
                bool currentImageProcessed = false;
                System.Drawing.Bitmap currentSourceBitmap = null;

                while (sourceIndex < sourceImages.Count)
                {
                    bool isLastPage = false;

                    // Each page is exactly targetWidth x targetHeight. Space left on the final
                    // page keeps backgroundColor.
                    using (var outputPage = new System.Drawing.Bitmap(targetWidth, targetHeight))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(outputPage))
                        {
                            graphics.Clear(backgroundColor);
                            // Nearest-neighbour drawing with no smoothing or pixel offset keeps
                            // copied rows crisp. Heights are copied 1:1; only the width is
                            // stretched from the source width to targetWidth.
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.None;

                            int pageYOffset = 0;

                            while (pageYOffset < targetHeight && sourceIndex < sourceImages.Count)
                            {
                                // 加载当前图片
                                if (currentSourceBitmap == null)
                                {
                                    currentSourceBitmap = new System.Drawing.Bitmap(sourceImages[sourceIndex]);
                                    currentUsableBoundaryFixHeight = currentSourceBitmap.Height;
                                    // The seam fix applies once, to each image after the first and
                                    // only when enabled. boundaryFixApplied stops it from running
                                    // again when the same image continues onto a later page.
                                    currentImageProcessed = enableBoundaryFix && sourceIndex > 0;
                                    boundaryFixApplied = false;
                                    sourceYOffset = 0;
                                }

                                // 副图边界修复：当前页已有内容时上移一行与上一张图重叠绘制，
                                // 否则跳过当前图片的首行。
                                if (currentImageProcessed && !boundaryFixApplied)
                                {
                                    // Stepping back one row makes the new image's first row
                                    // overwrite the previous image's last row. Example: with
                                    // targetHeight 1000 and images 600 and 700 rows high, the
                                    // second image starts at row 599.
                                    if (pageYOffset > 0)
                                    {
                                        pageYOffset--;
                                    }
                                    else if (currentUsableBoundaryFixHeight - sourceYOffset > 1)
                                    {
                                        sourceYOffset++;
                                    }
                                    boundaryFixApplied = true;
                                }

                                // 计算剩余内容和剩余空间
                                int remainingSourceHeight = currentUsableBoundaryFixHeight - sourceYOffset;
                                int remainingSpace = targetHeight - pageYOffset;

                                // 当前图片已无剩余内容：释放当前图片并推进到下一张
                                if (remainingSourceHeight <= 0)
                                {
                                    currentSourceBitmap.Dispose();
                                    currentSourceBitmap = null;
                                    sourceIndex++;
                                    sourceYOffset = 0;
                                    currentUsableBoundaryFixHeight = 0;
                                    boundaryFixApplied = false;
                                    currentImageProcessed = false;
                                    continue;
                                }

                                if (remainingSourceHeight <= remainingSpace)
                                {
                                    // 当前图片的所有剩余内容可以放入当前页
                                    graphics.DrawImage(
                                        currentSourceBitmap,
                                        new Rectangle(0, pageYOffset, targetWidth, remainingSourceHeight),
                                        new Rectangle(0, sourceYOffset, currentSourceBitmap.Width, remainingSourceHeight),
                                        GraphicsUnit.Pixel);

                                    // Continuing the example, the whole 600-row first image fits,
                                    // so pageYOffset becomes 600 before the second image is
                                    // loaded.
                                    pageYOffset += remainingSourceHeight;

                                    // 释放当前图片，准备加载下一个
                                    currentSourceBitmap.Dispose();
                                    currentSourceBitmap = null;
                                    sourceIndex++;
                                    sourceYOffset = 0;
                                    currentUsableBoundaryFixHeight = 0;
                                    boundaryFixApplied = false;
                                    currentImageProcessed = false;

                                    // After the last image is fully drawn the page is saved and
                                    // the outer loop stops. Its unused lower part keeps the
                                    // background colour.
                                    if (sourceIndex >= sourceImages.Count)
                                    {
                                        isLastPage = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // 当前图片的剩余内容超过当前页剩余空间，需要分割
                                    int outputSourceStartY = sourceYOffset;
                                    // Continuing the example, 401 rows of the 700-row image fill
                                    // page 1 up to row 1000. sourceYOffset becomes 401, and the
                                    // remaining 299 rows start page 2.
                                    int outputSourceHeight = remainingSpace;

                                    graphics.DrawImage(
                                        currentSourceBitmap,
                                        new Rectangle(0, pageYOffset, targetWidth, remainingSpace),
                                        new Rectangle(0, outputSourceStartY, currentSourceBitmap.Width, outputSourceHeight),
                                        GraphicsUnit.Pixel);

                                    sourceYOffset += remainingSpace;
                                    pageYOffset = targetHeight; // 当前页已满，结束内层循环
                                }
                            }
                        }

                        // 保存当前页图片
                        var outputImagePath = System.IO.Path.Combine(outputPath, $"{pageIndex}.png");
                        // Pages are numbered from 1.png in outputPath, and an existing file of the
                        // same name is overwritten.
                        outputPage.Save(outputImagePath, ImageFormat.Png);
                        outputImages.Add(outputImagePath);
                    }

                    pageIndex++;

                    if (isLastPage)
                    {
                        break;
                    }
                }

                // 释放最后的图片资源
                if (currentSourceBitmap != null)
                {
                    currentSourceBitmap.Dispose();
                }

                // The count is of the whole outputImages list, so it includes any entries the
                // caller added beforehand.
                NLogHelper.LogInfo($"[{logTag}] 分页处理完成，共生成 {outputImages.Count} 张图片");
                return OfficeHelperResultCode.Success;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"[{logTag}] MergeAndSplitImagesByStream 异常", ex);
                // Any exception, including a failed bitmap load or save, becomes OtherError. Pages
                // saved before the failure stay on disk and in outputImages.
                return OfficeHelperResultCode.OtherError;
            }
        }

        /// <summary>
        /// Renders every PDF page and stacks them top to bottom into one white-backed PNG at
        /// outputImagePath. All scaling is based on the first page's width in points.
        /// </summary>
        protected static void GetImagesByPdf(string inputFilePath, string outputImagePath, int width)
        {
            using (var document = PdfDocument.Load(inputFilePath))
            {
                float pageWidth = 0;//页宽度
                float pageHeight = 0;//页高度
                float pdfHeight = 0;//pdf的总高度   
                // Page sizes are cast to int before use, so fractional points are dropped.
                foreach (var size in document.PageSizes)
                {
                    var w = (int)size.Width;//页宽
                    var h = (int)size.Height;//页高

                    // Takes the first page whose width and height are both nonzero as the
                    // reference size.
                    if (pageWidth == 0 || pageHeight == 0)
                    {
                        pageWidth = w;//页宽度
                        pageHeight = h;//页高度
                    }

                    pdfHeight += h;//总高度
                }

                // A width of 0 renders at the first page's width in points. Example: with
                // pageWidth 595 and width 1190, level is 600, and an 842-high page is rendered
                // 1684 high.
                if (width == 0) width = (int)pageWidth;
                //MAx 的大小是 32767 当超过这个大小时：就会创建不成功
                var level = (int)(300 * width / pageWidth);//dpi
                // The total height is the sum of all page heights scaled by the same factor.
                // Example: two 842-point pages at width 1190 with pageWidth 595 give height 3368.
                var height = (int)(pdfHeight * width / pageWidth);//pdf需要显示的总高

                NLogHelper.LogInfo($"GetImagesByPdf-Width:{width},Height:{height},pageWidth:{pageWidth},pdfHeight:{pdfHeight}");
                // A negative width or height throws instead of returning a result code.
                if (width < 0 || height < 0)
                    throw new ArgumentOutOfRangeException(nameof(width) + "，" + "height");

                using (var combinedImage = new System.Drawing.Bitmap(width, height))
                {
                    using (var combinedGraphics = System.Drawing.Graphics.FromImage(combinedImage))
                    {
                        combinedGraphics.Clear(System.Drawing.Color.White); // 设置白色背景
                        combinedGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        combinedGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        var pageCount = document.PageCount;
                        // Every page is drawn into a slot of its own scaled height stacked from the
                        // top, while the canvas height uses the sum of all page heights. Math.Min
                        // trims the last slot to the canvas.
                        var pageY = 0;
                        // Each page is rendered at its own scaled height with the DPI computed
                        // above, and the last argument asks Pdfium to render for printing.
                        for (int i = 0; i < pageCount; i++)
                        {
                            var pageRenderHeight = (int)((int)document.PageSizes[i].Height * width / pageWidth);
                            using (var imageStream = document.Render(i, width, pageRenderHeight, level, level, true))
                            {
                                combinedGraphics.DrawImage(imageStream, 0, pageY, width, Math.Min(pageRenderHeight, height - pageY));
                            }
                            pageY += pageRenderHeight;
                        }
                    }

                    combinedImage.Save(outputImagePath, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
        }

        /// <summary>
        /// 按 PDF 页面转图片（每页一个 PNG），返回按页序的路径列表。
        /// 保留单页原始结构，交由后续统一的流式合并/分页算法（MergeAndSplitImagesByStream）分割。
        /// </summary>
        /// <param name="inputFilePath">PDF 文件路径</param>
        /// <param name="outputDirectory">输出目录</param>
        /// <param name="width">目标宽度（像素）</param>
        /// <returns>按页序的图片路径列表</returns>
        protected static List<string> GetImagesByPdfPerPage(string inputFilePath, string outputDirectory, int width, out string tempDirectory)
        {
            var result = new List<string>();
            // Pages go into a new GUID-named folder under outputDirectory, whose path is returned
            // through tempDirectory. Repeated calls therefore never collide.
            tempDirectory = Path.Combine(outputDirectory, $"pdf_pages_temp_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDirectory);
            using (var document = PdfDocument.Load(inputFilePath))
            {
                var pageCount = document.PageCount;
                for (int i = 0; i < pageCount; i++)
                {
                    var pageSize = document.PageSizes[i];
                    var pageWidth = pageSize.Width;
                    var pageHeight = pageSize.Height;
                    // Pages with no usable size are skipped and logged, so the list can be shorter
                    // than the page count.
                    if (pageWidth <= 0 || pageHeight <= 0)
                    {
                        NLogHelper.LogInfo($"GetImagesByPdfPerPage invalid page size. index:{i} width:{pageWidth} height:{pageHeight}");
                        continue;
                    }

                    // Width at most 0 means the page's own width in points, rounded up. Example: a
                    // 612x792 page at width 1224 gives renderHeight 1584 and renderDpi 600.
                    var renderWidth = width > 0 ? width : (int)Math.Ceiling(pageWidth);
                    var renderHeight = (int)Math.Ceiling(pageHeight * renderWidth / pageWidth);
                    var renderDpi = (int)Math.Ceiling(300d * renderWidth / pageWidth);
                    if (renderWidth <= 0 || renderHeight <= 0 || renderDpi <= 0)
                    {
                        NLogHelper.LogInfo($"GetImagesByPdfPerPage invalid render args. index:{i} width:{renderWidth} height:{renderHeight} dpi:{renderDpi}");
                        continue;
                    }

                    // File names keep the 1-based page index, so a skipped page leaves a gap in
                    // the names while the list stays in page order.
                    var pagePath = Path.Combine(tempDirectory, $"pdf_page_{i + 1}.png");
                    using (var pageImage = document.Render(i, renderWidth, renderHeight, renderDpi, renderDpi, true))
                    {
                        pageImage.Save(pagePath, ImageFormat.Png);
                    }

                    result.Add(pagePath);
                }
            }

            // The logged count is the number of pages actually written, not document.PageCount.
            NLogHelper.LogInfo($"GetImagesByPdfPerPage pageCount:{result.Count}, width:{width}, inputFilePath:{inputFilePath}, tempDirectory:{tempDirectory}");
            return result;
        }
    }

}
