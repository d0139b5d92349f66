/*
 * Renders a Word document as one JPEG per page by driving Word through COM on a background task.
 * GetImages validates the parameters, copies the source into the output folder, then on the task
 * opens that copy, adjusts its page setup in InitDocument, and runs GenerateImages. GenerateImages
 * repeatedly copies the content as a picture, saves it from the clipboard and deletes the first
 * page. Clean then closes without saving, quits Word and deletes the copy, whether or not capture
 * succeeded. The calling thread blocks on an AutoResetEvent until the result list, or null for
 * failure, is handed back.
 */
#define TRACE
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using Microsoft.Office.Interop.Word;
using System.Threading;

namespace Brireria.Base.Utils.Helper.Office.Word
{   
    public class WordHelperByOfficeInterop : IOfficeHelper
    {
        /// <summary>
        /// Passed by reference for every optional COM argument that should take Word's default.
        /// </summary>
        private object missing = System.Reflection.Missing.Value;

        /// <summary>
        /// 图片获取
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="outputPath"></param>
        /// <param name="outputImages"></param>
        /// <param name="conversionParameters"></param>
        /// <returns>OfficeHelperResultCode.Success 成功</returns>
        /// <returns>OfficeHelperResultCode.OfflineAndWpsNotInstalled 失败（捕获到异常，异常信息見日志）</returns>
        public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages, IOfficeConversionParameters conversionParameters)
        {
            // Assigned before any early return, so callers get an empty list rather than null on
            // validation failures.
            outputImages = new List<string>();
            //检验
            if (!ParameterVerification(filePath, outputPath, conversionParameters, out OfficeHelperResultCode officeHelperResultCode))
            {
                return officeHelperResultCode;
            }
            WordConversionParameters wordConversionParameters = conversionParameters as WordConversionParameters;
            if (wordConversionParameters == null)
            {
                return OfficeHelperResultCode.InconsistentRequestParameterTypes;
            }
            // Word opens this copy instead of the source, and Clean deletes it afterwards.
            string tempFilePath = Path.Combine(outputPath, Path.GetFileName(filePath));
            FileManager.CopyFile(filePath, tempFilePath);
            List<string> outputImagesTemp = new List<string>();
            var autoResetEvent = new AutoResetEvent(false);
            // The first delegate returns the image list, or null after an exception. The second
            // stores that value and signals the event that the calling thread waits on.
            TaskAsyncHelper.Run(() =>
                {
                    List<string> outputImagesItem = new List<string>();
                    Microsoft.Office.Interop.Word.ApplicationClass wordApplicationClass = null;
                    Microsoft.Office.Interop.Word.Document document = null;
                    try
                    {
                        wordApplicationClass = new Microsoft.Office.Interop.Word.ApplicationClass();
                        wordApplicationClass.Visible = false;
                        InitDocument(ref document, wordApplicationClass, ref wordConversionParameters, tempFilePath);
                        GenerateImages(ref document, outputPath, ref outputImagesItem);
                    }
                    catch (Exception ex)
                    {
                        // Null is the failure marker that GetImages maps to
                        // OfflineAndWpsNotInstalled.
                        outputImagesItem = null;
                        Log.NLogHelper.LogError("WordHelperByOfficeInterop Exception:", ex, nameof(GetImages));
                    }
                    finally
                    {
                        // Runs even after an exception, so Word is quit and the copy removed on
                        // every path.
                        Clean(document, wordApplicationClass, tempFilePath);
                    }
                    return outputImagesItem;
                },
                outputImgsTemp =>
                {
                    outputImagesTemp = outputImgsTemp;
                    autoResetEvent.Set();
                }, false
                );
            // Blocks until the callback has stored the result, so outputImagesTemp is read only
            // after it is set.
            autoResetEvent.WaitOne();
            if (outputImagesTemp == null)
            {
                outputImages = new List<string>();
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }
            outputImages = outputImagesTemp;
            return OfficeHelperResultCode.Success;
        }

        /// <summary>
        /// 打开文档，根据参数设置页面及边距信息
        /// </summary>
        /// <param name="document"></param>
        /// <param name="wordApplicationClass"></param>
        /// <param name="conversionParameters"></param>
        /// <param name="filePath"></param>
        private void InitDocument(ref Microsoft.Office.Interop.Word.Document document, ApplicationClass wordApplicationClass, ref WordConversionParameters conversionParameters, string filePath)
        {
            object objFileName = filePath;
            //打开文档
            document = wordApplicationClass.Documents.Open(ref objFileName, ref missing, false, ref missing, ref missing,
                            ref missing, ref missing, ref missing, ref missing,
                            ref missing, ref missing, ref missing, ref missing,
                            ref missing, ref missing, ref missing);
            // In automatic typesetting, IsHasMargin is not consulted. Margins are always zeroed
            // and the page size comes from the parameters; a height of -1 keeps the page's shape.
            if (conversionParameters.IsAutomaticTypesetting)
            {
                //设置边框
                document.PageSetup.LeftMargin = 0;
                document.PageSetup.RightMargin = 0;
                document.PageSetup.BottomMargin = 0;
                document.PageSetup.TopMargin = 0;
                //设置页面大小；高度 -1 时按原始宽高比由宽度缩放
                document.PageSetup.PageHeight = conversionParameters.Height == -1
                    ? document.PageSetup.PageHeight * conversionParameters.Width / document.PageSetup.PageWidth
                    : conversionParameters.Height;
                // Width is set after height because the -1 branch reads the original PageWidth.
                // For a 595×842 point page with Width 300 and Height -1, the height becomes
                // 842*300/595 ≈ 424.5, then the width becomes 300.
                document.PageSetup.PageWidth = conversionParameters.Width;
            }
            else
            {
                // Without margins the page shrinks by the margin sizes, so the text area and line
                // breaks stay as they were. For example, 595 wide with 90-point left and right
                // margins gives 415.
                if (!conversionParameters.IsHasMargin)
                {
                    // The int cast truncates to whole points.
                    document.PageSetup.PageWidth = (int)(document.PageSetup.PageWidth - document.PageSetup.LeftMargin - document.PageSetup.RightMargin);
                    document.PageSetup.PageHeight = (int)(document.PageSetup.PageHeight - document.PageSetup.BottomMargin - document.PageSetup.TopMargin);
                    document.PageSetup.LeftMargin = 0;
                    document.PageSetup.RightMargin = 0;
                    document.PageSetup.BottomMargin = 0;
                    document.PageSetup.TopMargin = 0;
                }
            }
        }

        /// <summary>
        /// 生成图片
        /// </summary>
        /// <param name="document"></param>
        /// <param name="outputPath"></param>
        /// <param name="outputImages"></param>
        private void GenerateImages(ref Microsoft.Office.Interop.Word.Document document, string outputPath, ref List<string> outputImages)
        {
            // Each pass saves one image, named by index (0.jpg, 1.jpg, …), then removes the first
            // page. The loop ends after the last page is deleted or after repeated clipboard
            // failures.
            bool isFinish = false;
            int index = 0;
            int tryCount = 0;

            // Shared scratch file, overwritten on every pass before being resized into the
            // numbered image.
            string clipboardImagePath = Path.Combine(outputPath, "temp.jpg");
            while (!isFinish)
            {
                document.Content.CopyAsPicture();
                string outputImage = Path.Combine(outputPath, $"{index}.jpg");
                if (!IOfficeHelper.GetImageByClipboard(clipboardImagePath))
                {
                    // Counts consecutive failures only; it is reset after each success. On the
                    // fifth failure in a row the loop stops, and the images captured so far are
                    // still returned and reported as Success.
                    ++tryCount;
                    Log.NLogHelper.LogInfo($"GenerateImages GetImageByClipboard failed, retry {tryCount}/{5}", nameof(GenerateImages));
                    if (tryCount >= 5)
                    {
                        Log.NLogHelper.LogError($"GenerateImages GetImageByClipboard failed repeatedly, abort", null, nameof(GenerateImages));
                        break;
                    }
                    continue;
                }
                tryCount = 0;
                ImageHelper.ResizeImage(clipboardImagePath, outputImage);
                outputImages.Add(outputImage);
                ++index;
                #region 删除操作
                object what = WdGoToItem.wdGoToPage;
                object which = WdGoToDirection.wdGoToFirst;
                object missing = System.Reflection.Missing.Value;
                object count = "1";
                // Moves the selection to page 1, the page that was just captured.
                document.ActiveWindow.Selection.GoTo(ref what, ref which, ref missing, ref count);
                //startRange 当前页的起始Range
                var startRange = document.ActiveWindow.Selection.Paragraphs[1].Range;
                // endRange 下一页的起始Range
                var endRange = startRange.GoToNext(WdGoToItem.wdGoToPage);
                //停止检测启始与结束位置是否一样
                isFinish = startRange.Start == endRange.Start;
                // On the last page the next-page range starts where the current one does. The end
                // is therefore moved to the document end so the remaining text is deleted too.
                if (isFinish)
                {
                    endRange.Start = document.Content.End;
                }
                // Removes the captured page, so the following page becomes page 1 on the next
                // pass.
                document.Range(startRange.Start, endRange.Start).Delete(ref missing, ref missing);
                #endregion
            }
        }

        /// <summary>
        /// 清理
        /// </summary>
        /// <param name="document"></param>
        /// <param name="wordApplicationClass"></param>
        /// <param name="tempFilePath">复制的临时图片文件路径</param>
        private void Clean(Microsoft.Office.Interop.Word.Document document, ApplicationClass wordApplicationClass, string tempFilePath)
        {
            if (null != document)
            {
                // The page-setup changes and page deletions made to the copy are discarded.
                object saveChanges = WdSaveOptions.wdDoNotSaveChanges;
                document.Close(ref saveChanges, ref missing, ref missing);
                Marshal.ReleaseComObject(document);
            }
            if (null != wordApplicationClass)
            {
                wordApplicationClass.Quit(ref missing, ref missing, ref missing);
                Marshal.ReleaseComObject(wordApplicationClass);
            }
            // Deleted only after Quit, since Word keeps the opened file in use until then.
            File.Delete(tempFilePath);
        }

        /// <inheritdoc />
        public bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters, out OfficeHelperResultCode officeHelperResultCode)
        {
            // Delegates to the shared check on the interface, so every helper validates the same
            // way.
            return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters, out officeHelperResultCode);
        }
    }
}
