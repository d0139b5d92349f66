/*
 * Renders the first worksheet of an Excel workbook to PNG images by automating Excel. GetImages
 * validates the parameters, copies the workbook into the output folder and passes the copy to
 * GetExcelImagesByOfficeInterop. That method starts Excel, opens the copy and picks the static or
 * scroll path, then closes the workbook and quits Excel in its finally block. Both paths size the
 * sheet with GetUseRange, cut it into 50-row blocks capped at 600 rows, and copy each block as a
 * bitmap with CopyPicture, saving it at once through an IOfficeHelper routine. Static mode stacks
 * the raw blocks with MergePngImagesVertically and shrinks the result into one Static.png. Scroll
 * mode emits an optional Head.png for fixed rows and passes scaled blocks to a shared stream
 * merger that cuts them into pages.
 */
using Brireria.Base.Log;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using Path = System.IO.Path;

namespace Brireria.Base.Utils.Helper.Office.Excel;

using Excel = Microsoft.Office.Interop.Excel;

/// <summary>
/// Implements IOfficeHelper for spreadsheets; it holds no instance fields, so each call works only
/// on its arguments and the constants below.
/// </summary>
public class ExcelHelperByOfficeInterop:IOfficeHelper
{
    /// <summary>
    /// File name of the single image produced in static mode, written directly under the output
    /// folder.
    /// </summary>
    private const string STATIC = "Static.png";

    /// <summary>
    /// Row cap for both modes: content rows past this count are logged and dropped, so at most 600
    /// rows are ever captured.
    /// </summary>
    private const int ExcelScrollMaxLoadRows = 600;
    /// <summary>
    /// Rows per CopyPicture call; e.g. 120 content rows with no fixed rows give blocks 1-50, 51-100
    /// and 101-120.
    /// </summary>
    private const int ExcelScrollChunkRowsPerCapture = 50;
    /// <summary>
    /// Only compared against image heights to write warnings; no image is cut or rejected for
    /// exceeding it.
    /// </summary>
    private const int ImageMaxHeight = 8000;
    
    /// <summary>
    /// Entry point; outputImages is set to an empty list before any check, so callers get a
    /// non-null list even with an early failure code. Order: common validation, parameter type
    /// check, file copy, rendering.
    /// </summary>
    public OfficeHelperResultCode GetImages(string filePath, string outputPath, out List<string> outputImages,
        IOfficeConversionParameters conversionParameters)
    {
        outputImages = new List<string>();
        
        if (!ParameterVerification(filePath, outputPath, conversionParameters, out var code))
        {
            return code;
        }

        // A parameter object of any other IOfficeConversionParameters type is rejected only after
        // the common validation has passed.
        if (conversionParameters is not ExcelConversionParameters excelConversionParameters)
        {
            return OfficeHelperResultCode.InconsistentRequestParameterTypes;
        }

        // 复制文件到临时目录
        var tempFilePath = Path.Combine(outputPath, Path.GetFileName(filePath));
        // Excel opens the copy placed in outputPath under the same file name, not the caller's
        // file; any exception from the copy is reported as FileOccupied.
        try
        {
            FileManager.CopyFile(filePath, tempFilePath);
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("文件复制失败 Exception", ex);
            return OfficeHelperResultCode.FileOccupied;
        }

        return GetExcelImagesByOfficeInterop(tempFilePath, outputPath, outputImages, excelConversionParameters);
    }
    
    /// <summary>
    /// Owns the Excel instance and workbook for one conversion: whichever branch returns or throws,
    /// the finally block closes the workbook, quits Excel and releases both COM objects. IsScroll
    /// picks the rendering path.
    /// </summary>
    private static OfficeHelperResultCode GetExcelImagesByOfficeInterop(string filePath, string outputPath,
        List<string> outputImages, ExcelConversionParameters conversionParameters)
    {
        Excel.Application? excelApp = null;
        Excel.Workbook? workbook = null;

        try
        {
            excelApp = new Excel.Application();
            // Turns off Excel's dialog prompts so automation calls do not wait for user input.
            excelApp.DisplayAlerts = false;

            IOfficeHelper.LogOfficeEnvironmentSnapshotOnce(excelApp);

            workbook = excelApp.Workbooks.Open(filePath);
            // Only the first sheet is rendered; a cast that yields null is reported with the
            // OfflineAndWpsNotInstalled code.
            var worksheet = workbook.Sheets[1] as Excel.Worksheet;

            if (worksheet == null)
            {
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }

            // 输出页面设置信息，用于调试缩放问题
            var pageSetup = worksheet.PageSetup;
            // Zoom and the margins below are only logged; nothing later in this method reads them.
            var zoom = pageSetup.Zoom;
            NLogHelper.LogDebug($"缩放比例{zoom}");

            // 输出边距信息（单位：point = 1/72 inch）
            NLogHelper.LogInfo($"PageSetup边距(单位: point) Left:{pageSetup.LeftMargin}, Right:{pageSetup.RightMargin}, " +
                $"Top:{pageSetup.TopMargin}, Bottom:{pageSetup.BottomMargin}, " +
                $"Header:{pageSetup.HeaderMargin}, Footer:{pageSetup.FooterMargin}");

            // IsScroll false leads to a single Static.png; true leads to an optional Head.png
            // followed by paged images.
            if (!conversionParameters.IsScroll)
            {
                // 静止模式：分行截取Excel
                return GetStaticExcelImagesByRows(worksheet, outputPath, outputImages, conversionParameters);
            }
            else
            {
                // 滚动模式：分行截取Excel
                return GetScrollExcelImagesByRows(worksheet, outputPath, outputImages, conversionParameters);
            }
        }
        catch (COMException ex)
        {
            NLogHelper.LogError($"GetImagesByOfficeInterop COMException ErrorCode={ex.ErrorCode}(0x{ex.ErrorCode:X8})", ex);
            // This one COM error code is mapped to OfflineAndWpsNotInstalled; every other COM
            // failure becomes OtherError.
            if (ex.ErrorCode == -2147221164)
            {
                return OfficeHelperResultCode.OfflineAndWpsNotInstalled;
            }
            return OfficeHelperResultCode.OtherError;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("GetImagesByOfficeInterop Exception", ex);
            return OfficeHelperResultCode.OtherError;
        }
        finally
        {
            // 清理资源
            if (workbook != null)
            {
                // Missing.Value leaves each optional Close argument at Excel's default.
                var missing = System.Reflection.Missing.Value;
                workbook.Close(missing, missing, missing);
                System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
            }

            // Quit is called even when opening the workbook threw, so the Excel instance started
            // above is asked to exit on every path that created it.
            if (excelApp != null)
            {
                excelApp.Quit();
                System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
            }
        }
    }
    /// <summary>
    /// 获取实际使用的范围（UsedRange），不包含UI等不在表格范围内的元素
    /// </summary>
    /// <param name="worksheet">工作表</param>
    /// <returns>实际使用的范围</returns>
    private static Excel.Range GetUseRange(Excel.Worksheet worksheet)
    {
        // Finds the bottom-right extent of cells holding a value (or, failing that, a formula)
        // inside the first 600×50 cells and returns A1 through that corner; the Stopwatch only
        // feeds the timing logs.
        var stopwatch = Stopwatch.StartNew();
    
        try
        {
            // 初始化起始位置（A1）
            int startRow = 1;
            // startRow and startCol end up holding the last row and last column found, not a
            // start; they stay 1 when nothing is found.
            int startCol = 1;
        
            // ===================== 第一步：获取UsedRange的边界作为搜索起点 =====================
            Excel.Range ur = worksheet.UsedRange;
            // These counts are sizes of UsedRange and are used here as row and column counts from
            // A1 to bound the search window.
            int usedRows = ur.Rows.Count;
            int usedCols = ur.Columns.Count;
        
            // 限制搜索范围以提高性能（最多搜索600行×50列）
            int searchRows = Math.Min(600, usedRows);
            // Window example: a UsedRange of 1000×80 gives a search over rows 1-600 and columns
            // 1-50; cells outside it are never found, so the returned range never extends past it.
            int searchCols = Math.Min(50, usedCols);
        
            NLogHelper.LogInfo($"GetUseRange - UsedRange: {usedRows}行×{usedCols}列, 搜索范围: {searchRows}行×{searchCols}列");
        
            // 获取搜索范围内的单元格集合
            Excel.Range searchRange = worksheet.get_Range(
                worksheet.Cells[1, 1], 
                worksheet.Cells[searchRows, searchCols]);
        
            // ===================== 第二步：搜索所有值和公式的最后坐标 =====================
            // 搜索最后一行（值）：从下往上搜索，LookIn = xlValues (-4163)
            Excel.Range? lastRowCell = searchRange.Find(
                What: "*",
                SearchDirection: Excel.XlSearchDirection.xlPrevious,
                LookIn: Excel.XlFindLookIn.xlValues,
                SearchOrder: Excel.XlSearchOrder.xlByRows);
        
            // Find with "*" and xlPrevious goes backward from the window's first cell and wraps to
            // its end, so by-rows order yields the lowest row containing anything; null means no
            // value in the window, and formulas are then tried.
            if (lastRowCell != null)
            {
                startRow = lastRowCell.Row;
                NLogHelper.LogInfo($"GetUseRange - 值的最后行: {lastRowCell.Row}");
            }
            else
            {
                // 容错：如果LookIn = xlValues失败，尝试xlFormulas
                Excel.Range? lastRowFormulaCell = searchRange.Find(
                    What: "*",
                    SearchDirection: Excel.XlSearchDirection.xlPrevious,
                    LookIn: Excel.XlFindLookIn.xlFormulas,
                    SearchOrder: Excel.XlSearchOrder.xlByRows);
            
                if (lastRowFormulaCell != null)
                {
                    startRow = lastRowFormulaCell.Row;
                    NLogHelper.LogInfo($"GetUseRange - 公式的最后行: {lastRowFormulaCell.Row}");
                }
            }
        
            // 搜索最后一列（值）：从右往左搜索，LookIn = xlValues (-4163)
            Excel.Range? lastColCell = searchRange.Find(
                What: "*",
                SearchDirection: Excel.XlSearchDirection.xlPrevious,
                LookIn: Excel.XlFindLookIn.xlValues,
                SearchOrder: Excel.XlSearchOrder.xlByColumns);
        
            // The same search ordered by columns yields the rightmost used column; row and column
            // come from separate searches, so the corner cell itself may be empty. Example: last
            // value in row 420 and rightmost in column 12 give A1:L420.
            if (lastColCell != null)
            {
                startCol = lastColCell.Column;
                NLogHelper.LogInfo($"GetUseRange - 值的最后列: {lastColCell.Column}");
            }
            else
            {
                // 容错：如果LookIn = xlValues失败，尝试xlFormulas
                Excel.Range? lastColumnFormulaCell = searchRange.Find(
                    What: "*",
                    SearchDirection: Excel.XlSearchDirection.xlPrevious,
                    LookIn: Excel.XlFindLookIn.xlFormulas,
                    SearchOrder: Excel.XlSearchOrder.xlByColumns);
            
                if (lastColumnFormulaCell != null)
                {
                    startCol = lastColumnFormulaCell.Column;
                    NLogHelper.LogInfo($"GetUseRange - 公式的最后列: {lastColumnFormulaCell.Column}");
                }
            }
        
            // ===================== 第三步：创建基于最后有值单元格的范围 =====================
            // 直接使用最后有值的单元格地址创建范围（A1到最后值单元格）
            // 如果startRow和startCol都是1（没找到值或公式），则使用默认的UsedRange
            if (startRow == 1 && startCol == 1)
            {
                // When both stayed 1 (nothing found, or content only in column A of row 1) the
                // whole UsedRange is returned instead of a one-cell range.
                stopwatch.Stop();
                NLogHelper.LogInfo($"GetUseRange - 未找到任何内容，使用默认 UsedRange, 耗时: {stopwatch.ElapsedMilliseconds}ms");
                return worksheet.UsedRange;
            }

            // 创建从A1到最后值单元格的范围
            Excel.Range finalRange = worksheet.get_Range(
                worksheet.Cells[1, 1],
                worksheet.Cells[startRow, startCol]);
        
            stopwatch.Stop();
            NLogHelper.LogInfo($"GetUseRange - 最终范围: 行 1-{startRow}, 列 1-{startCol}, 耗时: {stopwatch.ElapsedMilliseconds}ms");
        
            return finalRange;
        }
        catch (Exception ex)
        {
            // Any failure during the search falls back to UsedRange, so callers always receive a
            // range.
            stopwatch.Stop();
            NLogHelper.LogError($"GetUseRange 异常，使用默认 UsedRange, 耗时: {stopwatch.ElapsedMilliseconds}ms", ex);
            return worksheet.UsedRange;
        }
    }

    
    /// <summary>
    /// 分行截取Excel内容（滚动模式）
    /// </summary>
    private static OfficeHelperResultCode GetScrollExcelImagesByRows(
        Excel.Worksheet worksheet, 
        string outputPath, 
        List<string> outputImages, 
        ExcelConversionParameters conversionParameters)
    {
        // 使用 UsedRange 获取实际使用的范围，不包含 UI 等不在表格范围内的元素
        // UsedRange 会自动过滤掉所有没有值和格式的行和列
        Excel.Range excelRange = GetUseRange(worksheet);

        // 限制读取行数，并确定固定行数
        int fixedRows = conversionParameters.IsFixedRows ? conversionParameters.FixedRows : 0;
        // fixedRows counts only when IsFixedRows is set; the row total gets the 600-row cap while
        // the column count is taken as found.
        int totalRows = Math.Min(excelRange.Rows.Count, ExcelScrollMaxLoadRows);
        int totalCols = excelRange.Columns.Count;
        
        // 记录表格总行数超限
        if (excelRange.Rows.Count > ExcelScrollMaxLoadRows)
        {
            NLogHelper.LogInfo($"警告: 表格总行数({excelRange.Rows.Count})超过最大限制({ExcelScrollMaxLoadRows})，仅处理前{ExcelScrollMaxLoadRows}行");
        }
        
        NLogHelper.LogInfo($"开始分页截取Excel - 总行数:{totalRows}, 总列数:{totalCols}, 固定行数:{fixedRows}, 每次截取行数:{ExcelScrollChunkRowsPerCapture}, 图片高度限制:{ImageMaxHeight}px");
        try
        {
            // 固定行数的截取（Head）
            int headHeight = 0;
            // Block images go to a temp_pages subfolder of the output folder, the same one static
            // mode uses; CreateDirectory does nothing if it already exists.
            string tempFolder = Path.Combine(outputPath, "temp_pages");
            Directory.CreateDirectory(tempFolder);
            
            // Rows 1 to fixedRows are captured once as Head.png and added to outputImages first;
            // its height is kept to shorten each later page. With fixedRows 0 this step is skipped
            // and headHeight stays 0.
            if (fixedRows > 0)
            {
                var headRange = worksheet.get_Range(
                    worksheet.Cells[1, 1], 
                    worksheet.Cells[fixedRows, totalCols]);
                
                if (headRange != null)
                {
                    try
                    {
                        // CopyPicture puts a screen-appearance bitmap of the range on the
                        // clipboard; the save call right after must read it before the next
                        // CopyPicture replaces it.
                        headRange.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
                    }
                    catch (COMException axException)
                    {
                        NLogHelper.LogError($"Head CopyPicture COMException ErrorCode={axException.ErrorCode}(0x{axException.ErrorCode:X8})", axException);
                        return OfficeHelperResultCode.OtherError;
                    }
                    var headImagePath = Path.Combine(outputPath, "Head.png");
                    // Scales the clipboard bitmap to the requested width and reports the saved
                    // height through headHeight; a false result aborts the whole conversion.
                    if (IOfficeHelper.CompressClipboardImage(headImagePath, conversionParameters.Width, 0, out headHeight))
                    {
                        outputImages.Add(headImagePath);
                        
                        // 记录：检查是否超过图片高度限制
                        if (headHeight > ImageMaxHeight)
                        {
                            NLogHelper.LogInfo($"警告: Head.png 高度({headHeight}px)超过安全限制({ImageMaxHeight}px)，可能导致显示异常");
                        }
                        
                        NLogHelper.LogInfo($"Head.png 生成成功，行范围: 1-{fixedRows}（共{fixedRows}行），列范围: 1-{totalCols}，高度: {headHeight}px");
                    }
                    else
                    {
                        NLogHelper.LogError("Head.png 生成失败（详见上方剪贴板诊断日志；可能是固定行数太多导致图片高度超限）");
                        return OfficeHelperResultCode.OtherError;
                    }
                }
            }
            
            // 分块截取（从固定行之后开始）
            var tempImages = new List<string>();
            // Body blocks start right after the fixed rows, so header rows are not repeated in the
            // pages. If fixedRows is at least totalRows the loop never runs and an empty list
            // reaches the merger.
            int currentRow = fixedRows + 1;
            int batchCount = 0;
            
            while (currentRow <= totalRows)
            {
                const int chunkSize = ExcelScrollChunkRowsPerCapture;
                // endRow is clamped to totalRows, so the last block may be short; e.g. fixedRows 3
                // and 120 rows give blocks 4-53, 54-103 and 104-120.
                int endRow = Math.Min(currentRow + chunkSize - 1, totalRows);
                
                NLogHelper.LogInfo($"截取批次 {batchCount}，行范围: {currentRow}-{endRow}（共{endRow - currentRow + 1}行），列范围: 1-{totalCols}");
                
                // 获取当前批次范围（从固定行之后开始）
                var currentRange = worksheet.get_Range(
                    worksheet.Cells[currentRow, 1], 
                    worksheet.Cells[endRow, totalCols]);

                if (currentRange != null)
                {
                    try
                    {
                        currentRange.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
                    }
                    catch (COMException axException)
                    {
                        NLogHelper.LogError($"批次 {batchCount} CopyPicture COMException ErrorCode={axException.ErrorCode}(0x{axException.ErrorCode:X8})", axException);
                        return OfficeHelperResultCode.OtherError;
                    }

                    // 保存当前批次的临时图片
                    string tempImagePath = Path.Combine(tempFolder, $"batch_{batchCount}.png");
                    // Blocks are scaled to the target width here, unlike static mode; the reported
                    // height is not used, and the saved file is reopened below to read its real
                    // height.
                    if (IOfficeHelper.CompressClipboardImage(tempImagePath, conversionParameters.Width, 0, out int tempHeight))
                    {
                        // 获取压缩后的实际高度
                        int actualHeight;
                        // The using block disposes the Bitmap, releasing the file before the
                        // merger opens it again.
                        using (var tempImg = new Bitmap(tempImagePath))
                        {
                            actualHeight = tempImg.Height;
                        }

                        tempImages.Add(tempImagePath);

                        // 记录：临时图片高度超过限制
                        if (actualHeight > ImageMaxHeight)
                        {
                            NLogHelper.LogInfo($"警告: 批次 {batchCount} 图片高度({actualHeight}px)超过安全限制({ImageMaxHeight}px)，可能导致显示不完整");
                        }

                        NLogHelper.LogInfo($"批次 {batchCount} 临时图片生成成功，高度: {actualHeight}px");
                    }
                    else
                    {
                        NLogHelper.LogError($"批次 {batchCount} 临时图片生成失败（详见上方剪贴板诊断日志）");
                        return OfficeHelperResultCode.OtherError;
                    }
                }
                
                // Moving to endRow + 1 keeps blocks contiguous, with no row captured twice.
                currentRow = endRow + 1;
                batchCount++;
            }
            
            // 计算分页高度：目标图片总高度 - Head图片高度
            int pageHeight = conversionParameters.Height - headHeight;
            // Page height leaves room for the head image: e.g. a target Height of 1080 and a 120
            // px Head.png leave 960 px per page; with no fixed rows, pages get the full height.
            NLogHelper.LogInfo($"分页目标高度: {pageHeight}px (原始高度: {conversionParameters.Height}px - Head高度: {headHeight}px)");
            
            // 拼接并分页
            var result = MergeAndSplitImages(tempImages, outputPath, outputImages, conversionParameters.Width, pageHeight, tempFolder);
            
            return result;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("GetScrollExcelImagesByRows 异常", ex);
            return OfficeHelperResultCode.OtherError;
        }
    }

    /// <summary>
    /// 分行截取Excel内容（静止模式）
    /// </summary>
    private static OfficeHelperResultCode GetStaticExcelImagesByRows(
        Excel.Worksheet worksheet, 
        string outputPath, 
        List<string> outputImages, 
        ExcelConversionParameters conversionParameters)
    {
        // Static mode ignores fixed rows: every block from row 1 is captured at original size, all
        // blocks are merged into one picture, and that picture is scaled once to Width×Height.
        Excel.Range excelRange = GetUseRange(worksheet);

        // 限制读取行数
        int totalRows = Math.Min(excelRange.Rows.Count, ExcelScrollMaxLoadRows);
        int totalCols = excelRange.Columns.Count;
        
        // 记录表格总行数，便于追踪图片总高度问题
        if (excelRange.Rows.Count > ExcelScrollMaxLoadRows)
        {
            NLogHelper.LogInfo($"警告: 表格总行数({excelRange.Rows.Count})超过最大限制({ExcelScrollMaxLoadRows})，仅处理前{ExcelScrollMaxLoadRows}行");
        }
        
        NLogHelper.LogInfo($"开始静止分页截取Excel - 总行数:{totalRows}, 总列数:{totalCols}, 每次截取行数:{ExcelScrollChunkRowsPerCapture}, 图片高度限制:{ImageMaxHeight}px");
        try
        {
            string tempFolder = Path.Combine(outputPath, "temp_pages");
            Directory.CreateDirectory(tempFolder);

            // 分块截取
            var tempImages = new List<string>();
            // Blocks start at row 1 and step by 50 up to the capped totalRows; e.g. 600 rows give
            // 12 blocks, batch_0 through batch_11.
            int currentRow = 1;
            int batchCount = 0;
            
            while (currentRow <= totalRows)
            {
                const int chunkSize = ExcelScrollChunkRowsPerCapture;
                int endRow = Math.Min(currentRow + chunkSize - 1, totalRows);
                
                NLogHelper.LogInfo($"[静止] 截取批次 {batchCount}，行范围: {currentRow}-{endRow}（共{endRow - currentRow + 1}行），列范围: 1-{totalCols}");
                
                // 获取当前批次范围
                var currentRange = worksheet.get_Range(
                    worksheet.Cells[currentRow, 1], 
                    worksheet.Cells[endRow, totalCols]);

                if (currentRange != null)
                {
                    try
                    {
                        // 复制到剪贴板
                        currentRange.CopyPicture(Excel.XlPictureAppearance.xlScreen, Excel.XlCopyPictureFormat.xlBitmap);
                    }
                    catch (COMException axException)
                    {
                        NLogHelper.LogError($"[静止] 批次 {batchCount} CopyPicture COMException ErrorCode={axException.ErrorCode}(0x{axException.ErrorCode:X8})", axException);
                        return OfficeHelperResultCode.OtherError;
                    }

                    // 保存当前批次的临时图片（原始尺寸，不压缩）
                    string tempImagePath = Path.Combine(tempFolder, $"batch_{batchCount}.png");

                    // 直接保存剪贴板图片，不压缩
                    if (!IOfficeHelper.SaveClipboardImageOriginalPng(tempImagePath))
                    {
                        NLogHelper.LogError($"[静止] 批次 {batchCount} 临时图片保存失败（详见上方剪贴板诊断日志）");
                        return OfficeHelperResultCode.OtherError;
                    }

                    // The saved file is opened only to log its size and flag heights over the
                    // limit; a file that cannot be loaded as a Bitmap stops the conversion.
                    try
                    {
                        using var tempImg = new Bitmap(tempImagePath);
                        tempImages.Add(tempImagePath);

                        // 记录：临时图片高度超过限制
                        if (tempImg.Height > ImageMaxHeight)
                        {
                            NLogHelper.LogInfo($"警告: [静止] 批次 {batchCount} 图片高度({tempImg.Height}px)超过安全限制({ImageMaxHeight}px)，可能导致显示不完整");
                        }

                        NLogHelper.LogInfo($"[静止] 批次 {batchCount} 临时图片生成成功（原始尺寸），尺寸: {tempImg.Width}x{tempImg.Height}");
                    }
                    catch (Exception ex)
                    {
                        NLogHelper.LogError($"[静止] 批次 {batchCount} 临时图片读取失败", ex);
                        return OfficeHelperResultCode.OtherError;
                    }
                }
                
                currentRow = endRow + 1;
                batchCount++;
            }
            
            // With zero content rows the loop never runs and the list stays empty; that case is
            // reported here before merging.
            if (tempImages.Count == 0)
            {
                NLogHelper.LogError("[静止] 分页截取失败：未生成任何批次图片");
                return OfficeHelperResultCode.OtherError;
            }

            // 静止模式比滚动模式多一步「合并原图」：
            // 每批次 CopyPicture 的 Bitmap 宽度一般就是当前截取表格实际像素宽度；
            // 这一步在不做任何缩放的前提下，将所有批次按顺序纵向拼接。
            var mergedRawImagePath = Path.Combine(tempFolder, "MergedRaw.png");
            // Raw blocks are stacked first, so scaling happens once on the whole sheet rather than
            // separately on each block.
            if (!MergePngImagesVertically(tempImages, mergedRawImagePath, out var mergedWidth, out var mergedHeight))
            {
                NLogHelper.LogError("[静止] 合并分页原图失败");
                return OfficeHelperResultCode.OtherError;
            }

            NLogHelper.LogInfo($"[静止] MergedRaw 合并完成，尺寸: {mergedWidth}x{mergedHeight}");

            // 再把已经合并完成的原图压缩为目标尺寸，生成 Static.png
            var staticImagePath = Path.Combine(outputPath, STATIC);
            // Scales MergedRaw.png to the requested width and height into Static.png; the height
            // it reports is only logged.
            if (!IOfficeHelper.CompressImageFile(
                    mergedRawImagePath,
                    staticImagePath,
                    conversionParameters.Width,
                    conversionParameters.Height,
                    out var staticHeight))
            {
                NLogHelper.LogError("[静止] 合并图压缩失败");
                return OfficeHelperResultCode.OtherError;
            }

            // On success static mode yields exactly one output image.
            outputImages.Add(staticImagePath);
            NLogHelper.LogInfo($"[静止] 生成 {staticImagePath}，尺寸约: {conversionParameters.Width}x{staticHeight}");
            return OfficeHelperResultCode.Success;
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("GetStaticExcelImagesByRows 异常", ex);
            return OfficeHelperResultCode.OtherError;
        }
    }
    
    /// <summary>
    /// 拼接图片并分页
    /// </summary>
    private static OfficeHelperResultCode MergeAndSplitImages(
        List<string> sourceImages, 
        string outputPath, 
        List<string> outputImages, 
        int targetWidth, 
        int targetHeight,
        string tempFolder)
    {
        // 改用流式处理，避免内存溢出
        return IOfficeHelper.MergeAndSplitImagesByStream(
            sourceImages,
            outputPath, 
            outputImages, 
            targetWidth, 
            targetHeight, 
            Color.Transparent, 
            true, 
            "Excel");
    }

    /// <summary>
    /// 将多个 PNG 批次图按顺序垂直拼接为一张新的 PNG。
    /// 说明：
    /// - 每批次这里视为“真实像素图片”，来源是 Excel 对指定行列范围 CopyPicture 后落成的 Bitmap；
    /// - 所有批次均使用同一套坐标系：顶部为行1；
    /// - 第一张图完整保留；
    /// - 后续图片与前一张图重叠 1 行绘制；
    /// - 这一步不会做任何缩放，只负责把已经按真实坐标截出的原图合并到一起；
    /// - 拼接完成后，再由外层统一压缩为 Static.png，实现“先合并原图，再压缩”的效果。
    /// </summary>
    private static bool MergePngImagesVertically(
        IReadOnlyList<string> imagePaths,
        string outputPath,
        out int outWidth,
        out int outHeight)
    {
        // outWidth and outHeight stay 0 on every false return; they are set only after the PNG has
        // been saved.
        outWidth = 0;
        outHeight = 0;

        // An empty list returns false before any file is opened.
        if (imagePaths.Count == 0)
        {
            return false;
        }

        var maxWidth = 0;
        var totalHeight = 0;
        // Each Size is used as a pair of numbers, not as a size: Width holds the first source row
        // to copy and Height the row count, and the drawing pass reads them back the same way.
        var entries = new List<Size>(imagePaths.Count);

        // 先扫描全部图片尺寸，确定：
        // 1) 输出图宽度 = 所有源图中的最大宽度；
        // 2) 输出图高度 = 各图片在去除重叠后实际贡献的高度之和。
        for (var i = 0; i < imagePaths.Count; i++)
        {
            // The first pass opens every file once to fix the canvas: its width is the widest
            // source, and its height is the sum of row counts minus one shared row for each later
            // image.
            using var bitmap = new Bitmap(imagePaths[i]);
            maxWidth = Math.Max(maxWidth, bitmap.Width);
            
            // 计算每张图的裁剪参数
            var srcY = 0;
            var height = bitmap.Height;
            
            // 对于非首图，且前面尚无任何高度时，从第2行开始
            if (i > 0 && totalHeight == 0 && height > 1)
            {
                srcY = 1;
                height--;
            }
            
            totalHeight += height;

            // 对于非首图，从第2个批次开始，需要减去批次间的重叠1行
            if (i > 0 && height > 0)
            {
                // Worked example: heights 100, 100 and 40 give 100 + (100 - 1) + (40 - 1) = 238
                // rows.
                totalHeight--;
            }
            
            entries.Add(new Size(srcY, height));
        }

        try
        {
            // The canvas is allocated once at full size; a narrower source leaves white to its
            // right because every image is drawn at x 0.
            using var merged = new Bitmap(maxWidth, totalHeight);
            using var graphics = Graphics.FromImage(merged);

            // 用白底覆盖原图区域，避免透明背景在后续压缩中呈现为黑色
            graphics.Clear(Color.White);
            // Nearest-neighbor sampling with equal source and destination rectangles copies pixels
            // without blending neighbors.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.None;

            var destY = 0;
            // The second pass reopens each file and draws it at destY, in list order.
            for (var i = 0; i < imagePaths.Count; i++)
            {
                using var bitmap = new Bitmap(imagePaths[i]);
                var srcY = entries[i].Width;
                var height = entries[i].Height;
                var srcHeight = height;
                
                if (height <= 0)
                {
                    continue;
                }
                
                // 非首图且已有绘制内容时，目标位置上移一行，与上一批最后一行重叠
                if (i > 0 && destY > 0)
                {
                    // Stepping destY back one row makes each later image's top row overwrite the
                    // previous image's bottom row; in the example the second image covers rows
                    // 99-198 and the third 198-237.
                    --destY;
                }
                else if (i > 0 && destY == 0 && srcHeight > 1)
                {
                    // 前面尚无绘制内容时，仅从“第二行”开始截取
                    ++srcY;
                    --srcHeight;
                }
                
                // 1:1 绘制：源矩形与目标矩形尺寸完全一致
                var srcRect = new Rectangle(0, srcY, bitmap.Width, srcHeight);
                var destRect = new Rectangle(0, destY, bitmap.Width, srcHeight);
                
                // 保持源图宽度，不做裁切
                graphics.DrawImage(
                    bitmap,
                    destRect,
                    srcRect,
                    GraphicsUnit.Pixel);

                // destY advances by the rows just drawn, so in the example it ends at 238,
                // matching the first-pass total.
                destY += srcHeight;
            }

            // Written as PNG to the given path; the static caller then scales this file into
            // Static.png.
            merged.Save(outputPath, ImageFormat.Png);
            outWidth = maxWidth;
            outHeight = totalHeight;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception in allocating, drawing or saving is logged and turned into false,
            // leaving outWidth and outHeight at 0.
            NLogHelper.LogError("MergePngImagesVertically 失败", ex);
            return false;
        }
    }
    /// <summary>
    /// Delegates to the shared IOfficeHelper check; GetImages calls it before anything else and
    /// returns its code unchanged when it fails.
    /// </summary>
    public bool ParameterVerification(string filePath, string outputPath, IOfficeConversionParameters conversionParameters,
        out OfficeHelperResultCode officeHelperResultCode)
    {
        return IOfficeHelper.ParameterVerificationCommon(filePath, outputPath, conversionParameters,
            out officeHelperResultCode);
    }
}
