/*
 * Turns a widget's Word, Excel, PowerPoint or PDF source into an ordered list of page images and
 * stores them on the widget's OfficeData. Finished results are reused from folders under
 * CommonFolderHelper.OfficeImagesFolder that carry a ".complete" marker. OfficeToImageGroup picks
 * the converter, runs it on a worker through TaskAsyncHelper and passes the outcome to the caller
 * on the UI dispatcher at Background priority. Word, Excel and PPT requests share one lock, so
 * only one of them runs its converter at a time, and a per-widget generation number makes older
 * results stale once a newer request arrives. PDF requests skip both and instead hold a per-widget
 * CancellationTokenSource, which the next request or CancelPdfConversion cancels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Base.MessageCenter;
using Config;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Base.Utils.Helper;
using Brireria.Base.Utils.Helper.Office;
using Brireria.Base.Utils.Helper.Office.Excel;
using Brireria.Base.Utils.Helper.Office.PPT;
using Brireria.Base.Utils.Helper.Office.Pdf;
using Brireria.Base.Utils.Helper.Office.Word;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using System.Linq;

namespace Brireria.UI.Program.Helper
{
    public static class OfficeToImageGroupHelper
    {
        /// <summary>
        /// Holds at most one token source per widget Uuid: the one owned by that widget's current
        /// PDF conversion. OfficeToImageGroup replaces the entry, and CancelPdfConversion or
        /// CompletePdfConversion removes it, the latter only while it still holds that same
        /// instance.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, CancellationTokenSource> PdfConversionTokens =
            new ConcurrentDictionary<Guid, CancellationTokenSource>();

        /// <summary>
        /// Written into a page folder once its conversion has finished.
        /// </summary>
        private const string CompleteMarkerFileName = ".complete";

        /// <summary>
        /// One process-wide lock taken with Monitor.TryEnter by the Word, Excel and PPT sync
        /// methods around their converter calls; the PDF path never takes it.
        /// </summary>
        private static readonly object OfficeConversionGate = new object();
        /// <summary>
        /// If another conversion holds the gate for longer than this, the waiting request logs an
        /// error and reports Cancelled instead of blocking its worker further.
        /// </summary>
        private static readonly TimeSpan OfficeConversionGateWaitTimeout = TimeSpan.FromMinutes(5);

        /// <summary>
        /// 串行仅覆盖 ExcelInterop/WordInterop/WpsWord/WpsPpt/Microsoft Office Interop；PDF 与换代判定不在该临界区内。
        /// 首代占位 1，后续 +1，递增到达溢出 int 即翻转 Int32.MinValue。
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, int> OfficeConversionGenerations =
            new ConcurrentDictionary<Guid, int>();

        /// <summary>
        /// Number given to a widget's first tracked conversion; EndOfficeConversionGeneration
        /// ignores anything lower, which covers the 0 handed out for PDF.
        /// </summary>
        private const int OfficeGenerationInitial = 1;

        // 中断并释放该控件在途的 PDF 转换。
        public static void CancelPdfConversion(Guid widgetUuid)
        {
            // Once the entry is removed, the running task's CompletePdfConversion finds no entry.
            // It then skips disposing the source, which was already disposed here, and still
            // forwards its result.
            if (PdfConversionTokens.TryRemove(widgetUuid, out var cancellationTokenSource))
            {
                CancelAndDisposePdfToken(cancellationTokenSource);
            }
        }

        // 清除该控件的 Office 转换代次。
        public static void ClearOfficeConversionGeneration(Guid widgetUuid)
        {
            // With no entry, IsCurrentOfficeGeneration fails for pending Word, Excel and PPT work,
            // so it stops at its next check or is reported as Cancelled. Numbering restarts at 1
            // on the next BeginOfficeConversionGeneration, so an old task holding 1 would count as
            // current again.
            OfficeConversionGenerations.TryRemove(widgetUuid, out _);
        }

        /// <summary>
        /// Both steps tolerate a source that is already disposed, because CompletePdfConversion can
        /// dispose the same instance on a worker thread at the same moment.
        /// </summary>
        private static void CancelAndDisposePdfToken(CancellationTokenSource cancellationTokenSource)
        {
            try
            {
                if (!cancellationTokenSource.IsCancellationRequested)
                {
                    cancellationTokenSource.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                // 原 token 可能已被自然 finally Dispose，竞态下 Cancel 可能访问已释放实例，忽略。
            }

            try
            {
                cancellationTokenSource.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // 并发 Dispose 安全忽略，防止队列调度线程异常终止。
            }
        }

        /// <summary>
        /// Returns as soon as the conversion is started; completeCallback runs later on the UI
        /// dispatcher. OfficeData comes from Metadata, either as a typed instance or from JSON
        /// parsed from Metadata.ToString().
        /// </summary>
        public static void OfficeToImageGroup(WidgetData widgetData, Action<OfficeHelperResultCode> completeCallback)
        {
            OfficeData? officeData = null;
            if (widgetData.Metadata is OfficeData data)
            {
                officeData = data;
            }
            else if (widgetData.Metadata != null)
            {
                officeData = iJsonConvert.DeserializeObject<OfficeData>(widgetData.Metadata.ToString());
            }

            // Missing metadata, or JSON that yields null, starts nothing, and completeCallback is
            // never invoked for this request.
            if (officeData == null)
            {
                return;
            }

            // Only the Success branch and the failure branch below clear this flag; the stale path
            // and the Cancelled path leave it as it is.
            officeData.IsOfficeAnalysisInProgress = true;
            // 标记转换开始时机——轨道JPG链路不会在转换期间触发文件状态监控，需要提前通知Program层做终版快照。
            RequestProgramRealTimeCheck();

            // PDF 链路不走代差守卫，返回代次 0。
            int officeGeneration = BeginOfficeConversionGeneration(widgetData.Uuid, officeData.OfficeType);

            // Staleness is checked once here and again inside each dispatched UI action, because a
            // newer request can bump the generation between the worker finishing and the queued
            // action running. PDF results skip both checks, since their replacement is handled by
            // CompletePdfConversion.
            Action<OfficeConvertImageGroupResult> resultCallback = (result =>
            {
                // 仅 Office 链路消费代差守卫；PDF 链路不进入这块逻辑，回调上下文保持不变。
                if (officeData.OfficeType != OfficeDataType.Pdf
                    && !IsCurrentOfficeGeneration(widgetData.Uuid, officeGeneration))
                {
                    NLogHelper.LogDebug(
                        $"OfficeToImageGroup 丢弃过期结果 Uuid:{widgetData.Uuid} gen:{officeGeneration} code:{result.Code}",
                        nameof(OfficeToImageGroup));
                    // A stale result is reported as Cancelled but does not end the generation,
                    // because the entry now belongs to the newer request.
                    UiDispatcherProvider.Invoke(() =>
                    {
                        completeCallback(OfficeHelperResultCode.Cancelled);
                    }, UiDispatchPriority.Background);
                    return;
                }

                if (result.Code == OfficeHelperResultCode.Success)
                {
                    UiDispatcherProvider.Invoke(() =>
                    {
                        if (officeData.OfficeType != OfficeDataType.Pdf
                            && !IsCurrentOfficeGeneration(widgetData.Uuid, officeGeneration))
                        {
                            completeCallback(OfficeHelperResultCode.Cancelled);
                            return;
                        }

                        // Only Excel has a separate header image, which BuildExcelConvertResult
                        // splits off when fixed rows are set.
                        if (officeData.OfficeType == OfficeDataType.Excel)
                        {
                            officeData.HeadImagePath = result.Header;
                        }

                        officeData.ImagePaths = result.ImagePaths;

                        officeData.IsOfficeAnalysisInProgress = false;
                        completeCallback(OfficeHelperResultCode.Success);
                        RequestProgramRealTimeCheck();
                        // This is a compare-and-remove, so the entry is dropped only if it still
                        // holds this generation; a newer request registered meanwhile keeps its
                        // number.
                        EndOfficeConversionGeneration(widgetData.Uuid, officeGeneration);
                    }, UiDispatchPriority.Background);
                }
                else if (result.Code == OfficeHelperResultCode.Cancelled)
                {
                    // 此回调实际兼任“过期”终点（Excel/Word/PPT 产出后守卫拦截 + Excel/Word/PPT 闸内 double-check 拦截）。
                    NLogHelper.LogDebug(
                        $"OfficeToImageGroup Cancelled（过期或取消） Uuid:{widgetData.Uuid} gen:{officeGeneration}",
                        nameof(OfficeToImageGroup));
                    // Conversions that return Cancelled from inside the gate, or on a gate
                    // timeout, end up here. The generation is ended only if it is still current,
                    // and for PDF's 0 ending does nothing.
                    UiDispatcherProvider.Invoke(() =>
                    {
                        completeCallback(OfficeHelperResultCode.Cancelled);
                        EndOfficeConversionGeneration(widgetData.Uuid, officeGeneration);
                    }, UiDispatchPriority.Background);
                }
                else
                {
                    // 与 Success 分支对称防守：产出后替换未到达时丢弃结果。
                    UiDispatcherProvider.Invoke(() =>
                    {
                        if (officeData.OfficeType != OfficeDataType.Pdf
                            && !IsCurrentOfficeGeneration(widgetData.Uuid, officeGeneration))
                        {
                            completeCallback(OfficeHelperResultCode.Cancelled);
                            return;
                        }

                        // Codes such as FileNotFound, ProcessingError and UnknownError are passed
                        // to completeCallback unchanged.
                        officeData.IsOfficeAnalysisInProgress = false;
                        completeCallback(result.Code);
                        RequestProgramRealTimeCheck();
                        EndOfficeConversionGeneration(widgetData.Uuid, officeGeneration);
                    }, UiDispatchPriority.Background);
                }
            });

            // Any OfficeType not listed below starts nothing, so no callback runs and the
            // generation set above stays in the dictionary.
            switch (officeData.OfficeType)
            {
                case OfficeDataType.Word:
                    // The casts truncate the layout size, e.g. 1919.7 becomes 1919, and that value
                    // then appears in the cache folder name.
                    WordToImageGroup(widgetData,
                                (int)widgetData.Layout.widthNum, (int)widgetData.Layout.heightNum,
                                officeData.IsAuto, officeData.HasMargin,
                                officeGeneration,
                                resultCallback);
                    break;
                case OfficeDataType.Excel:
                    // Scroll switching becomes isScroll; it is part of the Excel cache key
                    // together with FixedRows.
                    ExcelToImageGroup(widgetData,
                        (int)widgetData.Layout.widthNum, (int)widgetData.Layout.heightNum,
                        officeData.Type == SwitchingType.Scroll, officeData.FixedRows,
                        officeGeneration,
                        resultCallback);
                    break;
                case OfficeDataType.Ppt:
                    // PPT takes no layout size, and its cache key depends only on the source file.
                    PptToImageGroup(widgetData, officeGeneration, resultCallback);
                    break;
                case OfficeDataType.Pdf:
                    // AddOrUpdate 换新 token，并取消、释放旧 token。
                    var ownedToken = new CancellationTokenSource();
                    PdfConversionTokens.AddOrUpdate(
                        widgetData.Uuid,
                        ownedToken,
                        (_, previousToken) =>
                        {
                            CancelAndDisposePdfToken(previousToken);
                            return ownedToken;
                        });

                    // Completion is routed through CompletePdfConversion with this exact source,
                    // so it can tell whether the task still owns the widget's slot.
                    PdfToImageGroup(widgetData,
                        (int)widgetData.Layout.widthNum,
                        (int)widgetData.Layout.heightNum,
                        ownedToken.Token,
                        result => CompletePdfConversion(widgetData.Uuid, ownedToken, result, resultCallback));
                    break;
            }
        }

        // PDF 不参与代差，返回 0。
        // PDF 的产出由 widget+token 归属管理，代差缓存和守卫保持旁路。
        private static int BeginOfficeConversionGeneration(Guid widgetUuid, OfficeDataType officeType)
        {
            if (officeType == OfficeDataType.Pdf)
            {
                return 0;
            }

            // Adds 1 when the widget has no entry, otherwise stores previous + 1, e.g. 3 becomes
            // 4. It is unchecked, so int.MaxValue wraps to int.MinValue instead of throwing.
            return OfficeConversionGenerations.AddOrUpdate(
                widgetUuid,
                OfficeGenerationInitial,
                (_, previous) => unchecked(previous + 1));
        }

        private static bool IsCurrentOfficeGeneration(Guid widgetUuid, int generation)
        {
            // A widget with no entry makes every generation count as not current.
            return OfficeConversionGenerations.TryGetValue(widgetUuid, out int current)
                   && current == generation;
        }

        private static void EndOfficeConversionGeneration(Guid widgetUuid, int generation)
        {
            if (generation < OfficeGenerationInitial)
            {
                return;
            }

            // For example, if generation 4 ends after generation 5 has started, the value 5 no
            // longer matches and stays in place.
            OfficeConversionGenerations.TryRemove(new KeyValuePair<Guid, int>(widgetUuid, generation));
        }

        /// <summary>
        /// Packs the layout options and runs ExcelToImageGroupSync on a worker. A null parameter
        /// object yields UnknownError, and the result is passed on to the callback unchanged.
        /// </summary>
        private static void ExcelToImageGroup(WidgetData widgetData, int width, int height, bool isScroll,
            int fixedRows, int generation,
            Action<OfficeConvertImageGroupResult> convertCallback)
        {
            ExcelConversionParameters conversionParameters = new ExcelConversionParameters(width, height, isScroll, fixedRows);
            TaskAsyncHelper.RunWithParam(
                param => param != null
                    ? ExcelToImageGroupSync(widgetData, param, generation)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.UnknownError, new List<string>(), ""),
                conversionParameters,
                result =>
                {
                    convertCallback?.Invoke(result);
                });
        }

        /// <summary>
        /// Order of steps: staleness check, cache probe outside the gate, wait for the gate,
        /// staleness and cache checks again inside it, then the Office interop export. Only a
        /// successful export writes the marker, and any exception becomes ProcessingError.
        /// </summary>
        private static OfficeConvertImageGroupResult ExcelToImageGroupSync(WidgetData widgetData,
            ExcelConversionParameters conversionParameters, int generation)
        {
            if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
            {
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
            }

            // For example, report.xlsx at 1920x1080 in scroll mode with 2 fixed rows gives
            // "report.xlsx-1920-1080-True-2-" followed by the DPI. Only the file name is used, not
            // its folder or content.
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}" +
                                 $"-{conversionParameters.Width}-{conversionParameters.Height}" +
                                 $"-{conversionParameters.IsScroll}-{conversionParameters.FixedRows}" +
                                 $"-{ScreenDpiHelper.GetDpi()}";
            NLogHelper.LogDebug($"conversionParameters  Width:{conversionParameters.Width} Height:{conversionParameters.Height}", nameof(ExcelToImageGroupSync));
            NLogHelper.LogDebug("cacheFolder:" + cacheFolder, nameof(ExcelToImageGroupSync));

            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder, cacheFolder);
            string markerPath = Path.Combine(outPath, CompleteMarkerFileName);

            try
            {
                // Probing before taking the gate lets cached results return without waiting behind
                // another conversion.
                if (GetCacheOfficeResult(outPath, out var cached))
                {
                    return BuildExcelConvertResult(OfficeHelperResultCode.Success, cached, conversionParameters);
                }

                // Office Interop 全链路串行；PDF 完全不进该临界区。
                if (!Monitor.TryEnter(OfficeConversionGate, OfficeConversionGateWaitTimeout))
                {
                    // The timeout is logged as an error but reported as Cancelled, so the caller
                    // handles it like a superseded request.
                    NLogHelper.LogError($"ExcelToImageGroup 等闸超时 Uuid:{widgetData.Uuid} gen:{generation} cacheFolder:{cacheFolder}", null, nameof(ExcelToImageGroupSync));
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                }

                try
                {
                    // A newer request may have arrived while this one waited for the gate;
                    // returning here avoids running interop for a superseded request.
                    if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
                    {
                        NLogHelper.LogDebug($"ExcelToImageGroup 闸内丢弃过期 gen:{generation} cacheFolder:{cacheFolder}", nameof(ExcelToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                    }

                    // Another request with the same key may have filled and marked this folder
                    // while this one waited.
                    if (GetCacheOfficeResult(outPath, out cached))
                    {
                        NLogHelper.LogDebug("ExcelToImageGroup 命中串行后缓存 cacheFolder:" + cacheFolder, nameof(ExcelToImageGroupSync));
                        return BuildExcelConvertResult(OfficeHelperResultCode.Success, cached, conversionParameters);
                    }

                    // The converter writes straight into the cache folder, so a failed run leaves
                    // files without a marker, and GetCacheOfficeResult will not serve them.
                    var excelResult = new ExcelHelperByOfficeInterop().GetImages(widgetData.OriginalDataSource, outPath, out var outputImages, conversionParameters);
                    if (excelResult == OfficeHelperResultCode.Success)
                    {
                        File.WriteAllText(markerPath, string.Empty);
                    }

                    return BuildExcelConvertResult(excelResult, outputImages, conversionParameters);
                }
                finally
                {
                    // Monitor.Exit is reached only after TryEnter succeeded, because the timeout
                    // path returns before this try block.
                    Monitor.Exit(OfficeConversionGate);
                }
            }
            catch (Exception e)
            {
                NLogHelper.LogError("ExcelToImageGroup error", e, nameof(ExcelToImageGroupSync));
                // This outer catch covers the cache probes and the interop call alike.
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
            }
        }

        /// <summary>
        /// Used for failures as well as successes. When FixedRows is above 0, the first file named
        /// Head*.png is moved from the list into the header, e.g. [0.png, 1.png, Head.png] gives
        /// images [0.png, 1.png] and header Head.png. The list passed in is changed in place.
        /// </summary>
        private static OfficeConvertImageGroupResult BuildExcelConvertResult(OfficeHelperResultCode officeHelperResultCode,
            List<string> outputImages, ExcelConversionParameters conversionParameters)
        {
            string header = "";
            if (conversionParameters.FixedRows > 0)
            {
                int headerIndex = outputImages.FindIndex(x =>
                {
                    string fileName = Path.GetFileName(x);
                    return fileName.StartsWith("Head", StringComparison.OrdinalIgnoreCase) &&
                           fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
                });
                if (headerIndex >= 0)
                {
                    header = outputImages[headerIndex];
                    outputImages.RemoveAt(headerIndex);
                }

            }

            return new OfficeConvertImageGroupResult(officeHelperResultCode, outputImages, header);
        }

        /// <summary>
        /// Packs the layout options and runs WordToImageGroupSync on a worker, with the same
        /// null-parameter and callback handling as the Excel wrapper.
        /// </summary>
        private static void WordToImageGroup(WidgetData widgetData, int width, int height, bool isAutomaticTypesetting,
            bool isHasMargin, int generation,
            Action<OfficeConvertImageGroupResult> convertCallback)
        {
            WordConversionParameters conversionParameters = new WordConversionParameters(width, height, isAutomaticTypesetting, isHasMargin);
            TaskAsyncHelper.RunWithParam(
                param => param != null
                    ? WordToImageGroupSync(widgetData, param, generation)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.UnknownError, new List<string>(), ""),
                conversionParameters,
                result =>
                {
                    convertCallback?.Invoke(result);
                });
        }

        /// <summary>
        /// Follows the Excel flow of early check, cache, gate and recheck, but tries WPS first and
        /// falls back to Office interop. Word results have no header.
        /// </summary>
        private static OfficeConvertImageGroupResult WordToImageGroupSync(WidgetData widgetData,
            WordConversionParameters conversionParameters, int generation)
        {
            if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
            {
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
            }

            // For example, memo.docx at 1920x1080 with automatic typesetting and no margin gives
            // "memo.docx-1920-1080-True-False"; unlike Excel and PDF, DPI is not part of the key.
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}" +
                                 $"-{conversionParameters.Width}-{conversionParameters.Height}" +
                                 $"-{conversionParameters.IsAutomaticTypesetting}-{conversionParameters.IsHasMargin}";
            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder, cacheFolder);
            string markerPath = Path.Combine(outPath, CompleteMarkerFileName);

            try
            {
                if (GetCacheOfficeResult(outPath, out var cached))
                {
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, cached, "");
                }

                // WPS/Office Interop 全链路串行。
                if (!Monitor.TryEnter(OfficeConversionGate, OfficeConversionGateWaitTimeout))
                {
                    NLogHelper.LogError($"WordToImageGroup 等闸超时 Uuid:{widgetData.Uuid} gen:{generation} cacheFolder:{cacheFolder}", null, nameof(WordToImageGroupSync));
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                }

                try
                {
                    if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
                    {
                        NLogHelper.LogDebug($"WordToImageGroup 闸内丢弃过期 gen:{generation} cacheFolder:{cacheFolder}", nameof(WordToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                    }

                    if (GetCacheOfficeResult(outPath, out cached))
                    {
                        NLogHelper.LogDebug("WordToImageGroup 命中串行后缓存 cacheFolder:" + cacheFolder, nameof(WordToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, cached, "");
                    }

                    try
                    {
                        // A WPS success writes the marker and returns. FileNotFound returns at
                        // once without the interop fallback, while any other code or a thrown
                        // exception falls through to interop.
                        var wpsResult = new WordHelperByWps().GetImages(widgetData.OriginalDataSource, outPath, out var outputImages, conversionParameters);
                        if (wpsResult == OfficeHelperResultCode.Success)
                        {
                            File.WriteAllText(markerPath, string.Empty);
                            return new OfficeConvertImageGroupResult(wpsResult, outputImages, "");
                        }

                        if (wpsResult == OfficeHelperResultCode.FileNotFound)
                        {
                            return new OfficeConvertImageGroupResult(wpsResult, new List<string>(), "");
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("Wps WordToImageGroup error", ex, nameof(WordToImageGroupSync));
                    }

                    try
                    {
                        // Interop writes into the same folder WPS may have used, and its code is
                        // returned whether or not it succeeded.
                        var interopResult = new WordHelperByOfficeInterop().GetImages(widgetData.OriginalDataSource, outPath, out var outputImages, conversionParameters);
                        if (interopResult == OfficeHelperResultCode.Success)
                        {
                            File.WriteAllText(markerPath, string.Empty);
                        }

                        return new OfficeConvertImageGroupResult(interopResult, outputImages, "");
                    }
                    catch (Exception e)
                    {
                        NLogHelper.LogError("WordToImageGroup error", e, nameof(WordToImageGroupSync));
                        // This inner catch handles interop failures, while the outer catch still
                        // covers the cache probes.
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
                    }
                }
                finally
                {
                    Monitor.Exit(OfficeConversionGate);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("WordToImageGroup error", ex, nameof(WordToImageGroupSync));
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
            }
        }

        /// <summary>
        /// Same worker-and-callback pattern as the Word and Excel wrappers, but with no parameter
        /// object and so no null branch.
        /// </summary>
        private static void PptToImageGroup(WidgetData widgetData, int generation,
            Action<OfficeConvertImageGroupResult> convertCallback)
        {
            TaskAsyncHelper.Run(() => PptToImageGroupSync(widgetData, generation), result =>
            {
                convertCallback?.Invoke(result);
            });
        }

        /// <summary>
        /// Follows the Word flow of WPS first, then Office interop, inside the gate with the same
        /// generation and cache rechecks, using default PptConversionParameters for both engines.
        /// </summary>
        private static OfficeConvertImageGroupResult PptToImageGroupSync(WidgetData widgetData, int generation)
        {
            if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
            {
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
            }

            // The PPT key is the file name and the source's MD5, so the same file at any layout
            // reuses one folder and another file of the same name gets its own.
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}-{FileManager.GetMD5WithFilePath(widgetData.OriginalDataSource, false)}";
            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder, cacheFolder);
            string markerPath = Path.Combine(outPath, CompleteMarkerFileName);

            try
            {
                if (GetCacheOfficeResult(outPath, out var cached))
                {
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, cached, "");
                }

                // WPS/Office Interop 全链路串行。
                if (!Monitor.TryEnter(OfficeConversionGate, OfficeConversionGateWaitTimeout))
                {
                    NLogHelper.LogError($"PptToImageGroup 等闸超时 Uuid:{widgetData.Uuid} gen:{generation} cacheFolder:{cacheFolder}", null, nameof(PptToImageGroupSync));
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                }

                try
                {
                    if (!IsCurrentOfficeGeneration(widgetData.Uuid, generation))
                    {
                        NLogHelper.LogDebug($"PptToImageGroup 闸内丢弃过期 gen:{generation} cacheFolder:{cacheFolder}", nameof(PptToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
                    }

                    if (GetCacheOfficeResult(outPath, out cached))
                    {
                        NLogHelper.LogDebug("PptToImageGroup 命中串行后缓存 cacheFolder:" + cacheFolder, nameof(PptToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, cached, "");
                    }

                    try
                    {
                        // A WPS success writes the marker and returns; FileNotFound returns
                        // without fallback, and anything else goes on to interop.
                        var wpsResult = new PptHelperByWps().GetImages(widgetData.OriginalDataSource, outPath, out var outputImages, new PptConversionParameters());
                        if (wpsResult == OfficeHelperResultCode.Success)
                        {
                            File.WriteAllText(markerPath, string.Empty);
                            return new OfficeConvertImageGroupResult(wpsResult, outputImages, "");
                        }

                        if (wpsResult == OfficeHelperResultCode.FileNotFound)
                        {
                            return new OfficeConvertImageGroupResult(wpsResult, new List<string>(), "");
                        }
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError("Wps PptToImageGroup error", ex, nameof(PptToImageGroupSync));
                    }

                    try
                    {
                        // This fallback runs only when WPS did not succeed and did not report
                        // FileNotFound.
                        var interopResult = new PptHelperByOfficeInterop().GetImages(widgetData.OriginalDataSource, outPath, out var outputImages, new PptConversionParameters());
                        if (interopResult == OfficeHelperResultCode.Success)
                        {
                            File.WriteAllText(markerPath, string.Empty);
                        }

                        return new OfficeConvertImageGroupResult(interopResult, outputImages, "");
                    }
                    catch (Exception e)
                    {
                        NLogHelper.LogError("Office PptToImageGroup error", e, nameof(PptToImageGroupSync));
                        return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
                    }
                }
                finally
                {
                    Monitor.Exit(OfficeConversionGate);
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("PptToImageGroup error", ex, nameof(PptToImageGroupSync));
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
            }
        }

        /// <summary>
        /// Three cases. If this task still owns the slot, it is removed, the source is disposed and
        /// the result is forwarded. If a newer source has taken the slot, the result is dropped
        /// without any callback. If there is no entry, as after CancelPdfConversion, the result is
        /// forwarded without disposing.
        /// </summary>
        private static void CompletePdfConversion(Guid widgetUuid, CancellationTokenSource ownedToken,
            OfficeConvertImageGroupResult result, Action<OfficeConvertImageGroupResult> resultCallback)
        {
            bool completed = PdfConversionTokens.TryRemove(
                new KeyValuePair<Guid, CancellationTokenSource>(widgetUuid, ownedToken));

            // 已被新 token 取代的旧 PDF 任务，丢弃其结果。
            if (!completed
                && PdfConversionTokens.TryGetValue(widgetUuid, out var currentToken)
                && !ReferenceEquals(currentToken, ownedToken))
            {
                return;
            }

            if (completed)
            {
                try
                {
                    ownedToken.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // token 已被并发的 catch 路径 Dispose，安全忽略。
                }
            }

            resultCallback(result);
        }

        /// <summary>
        /// Width and height are raised to at least 1, e.g. a 0x0 layout converts at 1x1, and that
        /// value also appears in the cache key.
        /// </summary>
        private static void PdfToImageGroup(WidgetData widgetData, int width, int height,
            CancellationToken cancellationToken, Action<OfficeConvertImageGroupResult> convertCallback)
        {
            PdfConversionParameters conversionParameters = new PdfConversionParameters(Math.Max(1, width), Math.Max(1, height));

            TaskAsyncHelper.RunWithParam(
                param => param != null
                    ? PdfToImageGroupSync(widgetData, param, cancellationToken)
                    : new OfficeConvertImageGroupResult(OfficeHelperResultCode.UnknownError, new List<string>(), ""),
                conversionParameters,
                result =>
                {
                    convertCallback?.Invoke(result);
                });
        }

        /// <summary>
        /// Uses no gate and no generation. It renders into a staging folder unique to this call,
        /// swaps it into the cache folder on success, then writes the marker; the finally block
        /// removes any staging folder left behind.
        /// </summary>
        private static OfficeConvertImageGroupResult PdfToImageGroupSync(WidgetData widgetData,
            PdfConversionParameters conversionParameters, CancellationToken cancellationToken)
        {
            string cacheFolder = $"{Path.GetFileName(widgetData.DataSource)}" +
                                 $"-{conversionParameters.Width}-{conversionParameters.Height}" +
                                 $"-{ScreenDpiHelper.GetDpi()}";
            string outPath = Path.Combine(CommonFolderHelper.OfficeImagesFolder, cacheFolder);
            string markerPath = Path.Combine(outPath, CompleteMarkerFileName);
            // Appends ".tmp-" and 32 hex digits to the cache path, so two conversions with the
            // same key never write into the same folder.
            string stagingPath = $"{outPath}.tmp-{Guid.NewGuid():N}";
            List<string> outputImages = default!;

            try
            {
                // 最终目录以显式完成标记判定，避免缓存命中或取消遗留的残缺页面。
                if (GetCacheOfficeResult(outPath, out outputImages))
                {
                    return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Success, outputImages, "");
                }

                // The token reaches PdfHelper, so a cancellation from a newer request or from
                // CancelPdfConversion can stop rendering partway.
                var result = new PdfHelper().GetImages(widgetData.OriginalDataSource, stagingPath, out outputImages,
                    conversionParameters, cancellationToken);

                if (result == OfficeHelperResultCode.Success)
                {
                    // A cancellation that arrives after rendering but before the swap throws here
                    // and leaves the cache folder untouched.
                    cancellationToken.ThrowIfCancellationRequested();
                    // An existing folder, such as one left without a marker, is removed first
                    // because Directory.Move fails when the destination exists.
                    if (Directory.Exists(outPath))
                    {
                        Directory.Delete(outPath, true);
                    }

                    Directory.Move(stagingPath, outPath);
                    // Paths are rebuilt from file names only, e.g. "<cache>.tmp-<id>\0.png"
                    // becomes "<cache>\0.png".
                    outputImages = outputImages.Select(path => Path.Combine(outPath, Path.GetFileName(path))).ToList();
                    // The marker is written last, so a folder moved without a marker is not served
                    // and is converted again next time.
                    File.WriteAllText(markerPath, string.Empty);
                }

                return new OfficeConvertImageGroupResult(result, outputImages, "");
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown by PdfHelper or by the check above ends as Cancelled without
                // being logged.
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.Cancelled, new List<string>(), "");
            }
            catch (Exception ex)
            {
                NLogHelper.LogError($"PDF转图片失败，文件:{widgetData.OriginalDataSource}", ex, nameof(PdfToImageGroupSync));
                return new OfficeConvertImageGroupResult(OfficeHelperResultCode.ProcessingError, new List<string>(), "");
            }
            finally
            {
                // The staging folder is still present only if the move did not happen; a failure
                // to delete it is logged as a warning and not passed to the caller.
                if (Directory.Exists(stagingPath))
                {
                    try
                    {
                        Directory.Delete(stagingPath, true);
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogWarn($"清理PDF转换临时目录失败，目录:{stagingPath}，异常:{ex.Message}", nameof(PdfToImageGroupSync));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the marker file exists and at least one .jpg or .png is left
        /// after filtering; otherwise the list is empty or partial and the caller converts again.
        /// </summary>
        internal static bool GetCacheOfficeResult(string outPath, out List<string> outputImages)
        {
            outputImages = new List<string>();
            // Only a folder whose conversion finished, and so left its marker, is served.
            if (!File.Exists(Path.Combine(outPath, CompleteMarkerFileName)))
            {
                return false;
            }

            // Reads only files directly inside the folder, not subfolders.
            string[] images = Directory.GetFiles(outPath);
            // Names that parse as integers come first in numeric order, and all other names follow
            // in ordinal order, e.g. 10.png, 2.png, Head.png and 1.png sort as 1, 2, 10, Head.
            Array.Sort(images, (x, y) =>
            {
                string fileNameX = Path.GetFileNameWithoutExtension(x);
                string fileNameY = Path.GetFileNameWithoutExtension(y);
                bool isNumericX = int.TryParse(fileNameX, out int numX);
                bool isNumericY = int.TryParse(fileNameY, out int numY);
                if (isNumericX && isNumericY)
                {
                    return numX.CompareTo(numY);
                }

                if (isNumericX)
                {
                    return -1;
                }

                if (isNumericY)
                {
                    return 1;
                }

                return string.Compare(fileNameX, fileNameY, StringComparison.Ordinal);
            });

            for (int i = 0; i < images.Length; i++)
            {
                string imagePath = images[i];
                string fileName = Path.GetFileName(imagePath);
                // Cropped and temporary files are skipped, and only .jpg and .png are kept, so the
                // ".complete" marker is never listed.
                if (fileName.EndsWith("_cropped.png", StringComparison.OrdinalIgnoreCase)
                    || fileName.Contains("temp.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                    || fileName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    outputImages.Add(imagePath);
                }
            }

            // A marked folder with no usable images counts as a miss, so its conversion is run
            // again.
            return outputImages.Count > 0;
        }

        /// <summary>
        /// Queues work on the UI dispatcher at Background priority, which then publishes
        /// "ProgramRealTimeCheckMessage" with no sender at DataBind priority. It is called when a
        /// conversion starts and after the Success and failure branches.
        /// </summary>
        private static void RequestProgramRealTimeCheck()
        {
            UiDispatcherProvider.Invoke(() =>
            {
                MessageCenter.Instance.Publish(null, new MessageEventArgs("ProgramRealTimeCheckMessage"), DispatcherPriority.DataBind);
            }, UiDispatchPriority.Background);
        }
    }
}
