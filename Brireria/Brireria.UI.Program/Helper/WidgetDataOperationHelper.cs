/*
 * Turns spreadsheet templates and media files into WidgetData records, and rebuilds spreadsheet
 * files from stored table metadata. For tables, a template is copied to a per-widget .xlsx and
 * loaded into an off-screen ReoGridControl. Its alignments are normalized, and its rows, columns,
 * cells, border and merged ranges are read into TableInfo or DataBaseInfos; the table path then
 * resizes and saves that copy. Cell styles and merged ranges collect in two static lists that each
 * scan fills and both init methods clear on entry, so two scans must not run at the same time.
 * InitTableFileFromTableInfo goes the other way, writing stored metadata back into a file, and
 * further helpers check size limits, the xlsx header, media widget fields and GIF dimensions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Config;
using Brireria.Base.Log;
using Brireria.Base.Uitls;
using Brireria.Base.Utils.Helper;
using unvell.ReoGrid;
using unvell.ReoGrid.Graphics;
using Brireria.Core.Program.Models.JsonModel.DataBase;
using Brireria.Core.Program.Models.JsonModel.Table;
using Brireria.Base.Utils.Models.Enum;
using System.IO;
using Brireria.Core.Program.Helper;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.View;
using Cell = Brireria.Core.Program.Models.JsonModel.Table.Cell;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 构件数据操作助手类
    /// </summary>
    public class WidgetDataOperationHelper
    {
        /// <summary>
        /// Lazily created shared instance, returned by GetInstance. Only the two instance methods
        /// near the end need it; every other member is static.
        /// </summary>
        private static WidgetDataOperationHelper _instance;

        private WidgetDataOperationHelper()
        {
        }

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static WidgetDataOperationHelper GetInstance()
        {
            if (_instance == null)
            {
                _instance = new WidgetDataOperationHelper();
            }

            return _instance;
        }


        /// <summary>
        /// 表格文档初始化
        /// </summary>
        /// <param name="widget"></param>
        /// <param name="templateExcelPath"></param>
        /// <returns></returns>
        public static WidgetData InitTableWidgetDataByFilePath(WidgetData widget, string templateExcelPath, bool isImport = false)
        {
            // 【防形状漂移】多个 cell 共享的 ReoGrid 样式对象会让
            // 后续 cell 的 IterateCells 读到被前一次 InitTableWidgetDataByFilePath 改写过的样式，
            // 出现“只有第一个有效，后续形状漂移”。解决：方法入口清空两个静态集合，
            // 让每次调用都独立重新扫描 grid 生成 JSON 元数据。
            multiCells.Clear();
            textAttributes.Clear();
            LogTableImportInfo(
                $"[TableImport] begin widgetUuid={widget.Uuid} template={Path.GetFileName(templateExcelPath)} {GetTableImportMemSnapshot()}");

            // The copy is named after the widget Uuid, so importing again for the same widget
            // targets the same file name in the table media folder.
            string tFileName = $"{widget.Uuid}.xlsx"; //创建的文件名称
            string tableFilePath = CreateTableFile(tFileName, templateExcelPath);
            // CreateTableFile returns an empty string both when the copy reports failure and when
            // it throws, so callers get null here and no metadata is attached.
            if (string.IsNullOrEmpty(tableFilePath))
            {
                LogTableImportWarn($"[TableImport] CreateTableFile failed widgetUuid={widget.Uuid} targetName={tFileName}");
                return null;
            }

            var tableInfo = new TableInfo();
            var content = tableInfo.Content;
            // Loads the copied file, not the template, so the resize and save at the end of the
            // method change only the per-widget copy.
            ReoGridControl controlTable = GetTableControl(tableFilePath);
            if (controlTable == null)
            {
                LogTableImportError(
                    $"[TableImport] GetTableControl failed widgetUuid={widget.Uuid} file={Path.GetFileName(tableFilePath)}", null);
                return null;
            }

            try
            {
                int rows = GetRowCount(controlTable);
                // For imports, the column count is the rightmost column holding visible text, not
                // the last column with any content. Trailing columns that carry only styling or
                // blanks are therefore dropped from the metadata.
                int cols = isImport ? GetImportColCount(controlTable) : GetColCount(controlTable);
                // Computed in long so that a large row count times a large column count cannot
                // wrap around before it is logged.
                long cellSlots = (long)rows * cols;
                LogTableImportInfo(
                    $"[TableImport] reogrid bounds widgetUuid={widget.Uuid} file={Path.GetFileName(tableFilePath)} rows={rows} cols={cols} estimatedCellSlots={cellSlots} {GetTableImportMemSnapshot()}");

                // 先把未显式设置过对齐的格子固化为默认值（HAlign=Left / VAlign=Bottom），
                // 避免后续样式迭代时把“继承自系统”的 HAlign=General 写进 JSON/文件，
                // 使只改默认、不改已有 border=none 格子等已存文件在打开时仍走 HAlign==None 默认展示。
                NormalizeUnsetCellAlignments(controlTable, rows, cols);

                // The row, column and cell lists must be built after the static lists are cleared.
                // Building the cells is what fills textAttributes and multiCells, which are copied
                // just below.
                content.Rows = GetRowList(controlTable);
                content.Columns = isImport ? GetImportColumnList(controlTable, cols) : GetColumnList(controlTable);
                content.Cells = isImport
                    ? GetImportCellsList(controlTable, rows, cols)
                    : GetCellsList(controlTable);
                //初始化表格边框
                content.Border = GetTableBorder(controlTable);
                // New lists are copied out of the static collections because the next call to
                // either init method clears those collections, which would otherwise empty this
                // widget's metadata too.
                content.TextAttributes = new List<TextAttribute>(textAttributes);
                content.MultiCells = new List<MultiCell>(multiCells);
                tableInfo.Content = content;
                widget.Metadata = tableInfo;
                widget.OriginalDataSource = tableFilePath;
                LogTableImportInfo(
                    $"[TableImport] built TableInfo widgetUuid={widget.Uuid} cells={content.Cells.Count} textAttributes={content.TextAttributes.Count} multiCells={content.MultiCells.Count} rowDefs={content.Rows.Count} colDefs={content.Columns.Count} {GetTableImportMemSnapshot()}");

                // explicitly set worksheet extents
                controlTable.CurrentWorksheet.SetRows(content.Rows.Count);
                // Shrinks or grows the sheet to the scanned extents before saving. For example, 5
                // row definitions and 8 column definitions leave a 5 by 8 sheet in the saved file.
                controlTable.CurrentWorksheet.SetCols(content.Columns.Count);
                controlTable.Save(tableFilePath);
                LogTableImportInfo($"[TableImport] end Save ok widgetUuid={widget.Uuid} {GetTableImportMemSnapshot()}");
            }
            catch (Exception e)
            {
                LogTableImportError($"[TableImport] exception widgetUuid={widget.Uuid}", e);
                // The exception is logged to both modules and then rethrown unchanged, so callers
                // see the failure rather than a null result.
                throw;
            }

            return widget;
        }

        #region 调试辅助：IStream 嫌疑定位日志

        /// <summary>ReoGrid/IStream 链路 - 关键节点日志。</summary>
        private static void LogTableImportInfo(string msg)
        {
            // Each message goes to the Table module and again to the System module, so an import
            // trace can be followed in either log.
            NLogHelper.LogInfo(LogModuleType.Table, msg);
            NLogHelper.LogInfo(LogModuleType.System, msg);
        }

        private static void LogTableImportWarn(string msg)
        {
            NLogHelper.LogWarn(LogModuleType.Table, msg);
            NLogHelper.LogWarn(LogModuleType.System, msg);
        }

        private static void LogTableImportError(string msg, Exception ex)
        {
            NLogHelper.LogError(LogModuleType.Table, msg, ex);
            NLogHelper.LogError(LogModuleType.System, msg, ex);
        }

        /// <summary>
        /// 托管堆 + 进程私有内存摘要（@MB）。
        /// </summary>
        private static string GetTableImportMemSnapshot()
        {
            // GetTotalMemory is called without forcing a collection, and integer division
            // truncates, so 1,572,864 bytes reports as 1 MB.
            long gcHeapMb = GC.GetTotalMemory(forceFullCollection: false) / 1024 / 1024;
            try
            {
                using Process p = Process.GetCurrentProcess();
                // Refresh makes the process object re-read its counters before PrivateMemorySize64
                // is taken.
                p.Refresh();
                long privMb = p.PrivateMemorySize64 / 1024 / 1024;
                return $"GCHeap≈{gcHeapMb}MB PrivateMemory≈{privMb}MB";
            }
            catch (Exception ex2)
            {
                NLogHelper.LogDebug($"[TableImport] GetTableImportMemSnapshot PrivateMemory failed: {ex2.Message}");
                // If the process query throws, the managed heap figure is still returned and
                // private memory is shown as N/A, so logging never fails the import.
                return $"GCHeap≈{gcHeapMb}MB PrivateMemory=N/A";
            }
        }

        #endregion

        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="targetName">目标文件名</param>
        /// <param name="templateExcelPath">模板文件名（路径/文件名）</param>
        private static string CreateTableFile(string targetName, string templateExcelPath)
        {
            try
            {
                // The template name is resolved inside the table media folder. By Path.Combine
                // rules, an absolute templateExcelPath replaces the folder part entirely.
                string oldExcelPath =
                    Path.Combine(CommonFolderHelper.TableMediaFolder, templateExcelPath);
                string newExcelPath = Path.Combine(CommonFolderHelper.TableMediaFolder, targetName);
                // A false result from the copy helper becomes an empty string, which is the
                // failure signal InitTableWidgetDataByFilePath checks.
                if (!FileHelper.TryCopyAllowConcurrentWrite(oldExcelPath, newExcelPath))
                {
                    return string.Empty;
                }

                return newExcelPath;
            }
            catch (Exception exception)
            {
                NLogHelper.LogError(LogModuleType.System, "表格文档创建文件失败", exception);
                return "";
            }
        }

        private static CellBorder GetTableBorder(ReoGridControl tableControl)
        {
            var border = new CellBorder();
            if (tableControl == null)
            {
                // With no control at all, the border falls back to solid red, the same default
                // used when the top-left cell is missing.
                border.Color = "#FFFF0000";
                border.Style = "Solid";
                return border;
            }

            if (tableControl.CurrentWorksheet == null)
            {
                // With a control but no worksheet, the CellBorder is returned with whatever values
                // its constructor gives it, not the red default.
                return border;
            }

            // Only the single cell at row 0, column 0 is visited. Its top edge decides the border
            // for the whole table.
            tableControl.CurrentWorksheet.IterateCells(0, 0, 1, 1, false, (row, col, cell) =>
            {
                if (cell != null)
                {
                    // Black and transparent top borders are both replaced with opaque red
                    // "#FFFF0000"; any other colour is kept as a "#"-prefixed hex string.
                    if (cell.Border.Top.Color == SolidColor.Black || cell.Border.Top.Color == SolidColor.Transparent)
                    {
                        border.Color = "#FFFF0000";
                    }
                    else
                    {
                        border.Color = "#" + cell.Border.Top.Color.ToStringHex();
                    }

                    if (cell.Border.Top.Style != BorderLineStyle.None)
                    {
                        // The enum name is stored as text, for example "Dashed", and
                        // InitTableFileFromTableInfo turns it back with Enum.TryParse.
                        border.Style = cell.Border.Top.Style.ToString();
                    }
                    else
                    {
                        border.Style = "Solid";
                    }
                }
                else
                {
                    border.Color = "#FFFF0000";
                    border.Style = "Solid";
                }

                return true;
            });
            return border;
        }

        /// <summary>
        /// Shared scan results: merged ranges and deduplicated text styles. Cells refer to text
        /// styles by their index in textAttributes, so indexes stay valid only until the next
        /// clear.
        /// </summary>
        private static List<MultiCell> multiCells = new List<MultiCell>();
        private static List<TextAttribute> textAttributes = new List<TextAttribute>();

        private static void GetMultiCells(unvell.ReoGrid.Cell cell)
        {
            // Records the cell's row, column, row span and column span whenever ReoGrid reports it
            // as part of a merge, appending to the static multiCells list.
            if (cell.IsMergedCell)
            {
                MultiCell multiCell = new MultiCell();
                multiCell.RowIndex = cell.Row;
                multiCell.ColumnIndex = cell.Column;
                multiCell.RowSpan = cell.GetRowspan();
                multiCell.ColumnSpan = cell.GetColspan();
                multiCells.Add(multiCell);
            }
        }

        /// <summary>
        /// 获取表格行数
        /// </summary>
        /// <param name="tableControl"></param>
        /// <returns></returns>
        public static int GetRowCount(ReoGridControl tableControl)
        {
            // A null control gives 0 rows, which makes the row list and cell scan empty.
            if (tableControl == null)
            {
                return 0;
            }

            var sheet = tableControl.CurrentWorksheet;
            // MaxContentRow is an index (-1 on an empty sheet), so the count is one more. Example:
            // MaxContentRow 4 gives 5 rows, whichever columns of row 4 hold a cell.
            return sheet.MaxContentRow + 1;
        }

        /// <summary>
        /// 获取表格列数
        /// </summary>
        /// <param name="tableControl"></param>
        /// <returns></returns>
        public static int GetColCount(ReoGridControl tableControl)
        {
            // A null control gives 0 columns, matching GetRowCount.
            if (tableControl == null)
            {
                return 0;
            }

            var sheet = tableControl.CurrentWorksheet;
            // Same rule as GetRowCount. Example: MaxContentCol 7 gives 8 columns.
            return sheet.MaxContentCol + 1;
        }

        /// <summary>
        /// 导入表格只按“有内容且内容非空”的最右列计数。
        /// 空格不算列，避免因尾部样式/空白格导致按导入表格削列。
        /// </summary>
        private static int GetImportColCount(ReoGridControl tableControl)
        {
            if (tableControl == null)
            {
                return 0;
            }

            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return 0;
            }

            // Both maxima are indexes that are -1 on an empty sheet, so a negative value means
            // nothing to count.
            int maxCol = sheet.MaxContentCol;
            int maxRow = sheet.MaxContentRow;
            if (maxCol < 0 || maxRow < 0)
            {
                return 0;
            }

            // Scans from the rightmost content column leftwards, each column from top to bottom,
            // and stops at the first cell whose data or display text is not blank.
            for (int col = maxCol; col >= 0; col--)
            {
                for (int row = 0; row <= maxRow; row++)
                {
                    var cell = sheet.GetCell(row, col);
                    if (cell == null)
                    {
                        continue;
                    }

                    var data = cell.Data?.ToString();
                    // For example, with MaxContentCol 9 where columns 7 to 9 hold only styles and
                    // column 6 row 3 holds "A", this returns 7. A sheet of only blanks returns 0.
                    if (!string.IsNullOrWhiteSpace(data) || !string.IsNullOrWhiteSpace(cell.DisplayText))
                    {
                        return col + 1;
                    }
                }
            }

            return 0;
        }


        private static List<Cell> GetCellsList(ReoGridControl tableControl)
        {
            if (tableControl == null)
            {
                return new List<Cell>();
            }

            List<Cell> cellList = new List<Cell>();
            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return new List<Cell>();
            }

            // The extent is recomputed here from the content maxima, so this non-import scan
            // covers the full content rectangle.
            int rows = GetRowCount(tableControl);
            int cols = GetColCount(tableControl);

            // Every position in the rectangle reaches the callback, including positions with no
            // cell object. Those arrive as a null cell and are handled first.
            sheet.IterateCells(0, 0, rows, cols, false, (r, c, cell) =>
            {
                if (cell == null)
                {
                    // 空格也必须进 JSON cells 集合，否则 TableInitHelper.Workbook_CellStyleApplied
                    // 收到空格坐标后无法通过 WidgetMetadataAccess.TryGetContentCell 命中字典，进而跳过刷新 →
                    // SetText 路径下 cell.InnerStyle 仍是 ReoGrid 创建新格时的默认 (Left/Bottom/System font 9pt/Black)，
                    // 与其它格子不一样 → 用户反馈“刚上去样式不一样” bug。
                    // 这里给空格合成一条 Cell（Content 空字符串 + 跟 topleft 一致或复用 0 的 textAttribute），
                    // 让 OnCellStyleApplied 刷新路径在选中区没数据时也能落到 cell.InnerStyle 上。
                    var emptyStyle = sheet.GetCellStyles(r, c);
                    var emptyCell = new Cell(r, c)
                    {
                        RowIndex = r,
                        ColIndex = c,
                        Content = string.Empty,
                        TextAttributeIndex = GetTextAttributeIndexByStyle(emptyStyle),
                    };
                    cellList.Add(emptyCell);
                    return true;
                }

                // The Cell is created from the ReoGrid position, and the row and column indexes
                // are also set from the cell's own Row and Column.
                var cellObj = new Cell(cell.Position.Row, cell.Position.Col);
                cellObj.RowIndex = cell.Row;
                cellObj.ColIndex = cell.Column;
                // GetTextAttributeList also rewrites the ReoGrid cell: it can swap an unknown font
                // for the default and trims the cell data. That changed state is what gets saved
                // later.
                cellObj.TextAttributeIndex = GetTextAttributeList(cell);
                //修正表格cell默认六个空格问题
                cellObj.Content = string.Empty;
                if (cell.Data != null)
                {
                    // Only trailing carriage returns and line feeds are removed. "abc\r\n" becomes
                    // "abc", while "a\nb" keeps its inner break.
                    cellObj.Content = cell.Data.ToString()?.TrimEnd('\r', '\n') ?? string.Empty;
                }

                cellList.Add(cellObj);
                // Merged ranges are picked up only from real cell objects; the null-cell branch
                // above never adds to multiCells.
                GetMultiCells(cell);
                return true;
            });
            return cellList;
        }

        /// <summary>
        /// 导入归一化后的单元格只能扫描到真实列数；不能再按模板常规 256x256 栅格迭代。
        /// </summary>
        private static List<Cell> GetImportCellsList(ReoGridControl tableControl, int rowCount, int colCount)
        {
            // Zero or negative extents return an empty list at once, so an import with no visible
            // text produces no cells.
            if (tableControl == null || rowCount <= 0 || colCount <= 0)
            {
                return new List<Cell>();
            }

            var cellList = new List<Cell>();
            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return new List<Cell>();
            }

            // Same per-cell handling as GetCellsList, but bounded by the caller's rows and import
            // column count instead of recomputing them.
            sheet.IterateCells(0, 0, rowCount, colCount, false, (r, c, cell) =>
            {
                if (cell == null)
                {
                    var emptyStyle = sheet.GetCellStyles(r, c);
                    var emptyCell = new Cell(r, c)
                    {
                        RowIndex = r,
                        ColIndex = c,
                        Content = string.Empty,
                        TextAttributeIndex = GetTextAttributeIndexByStyle(emptyStyle),
                    };
                    cellList.Add(emptyCell);
                    return true;
                }

                var cellObj = new Cell(cell.Position.Row, cell.Position.Col);
                cellObj.RowIndex = cell.Row;
                cellObj.ColIndex = cell.Column;
                cellObj.TextAttributeIndex = GetTextAttributeList(cell);
                cellObj.Content = string.Empty;
                if (cell.Data != null)
                {
                    cellObj.Content = cell.Data.ToString()?.TrimEnd('\r', '\n') ?? string.Empty;
                }

                cellList.Add(cellObj);
                GetMultiCells(cell);
                return true;
            });
            return cellList;
        }

        /// <summary>
        /// 根据文件初始化表格文档
        /// </summary>
        /// <param name="widget"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool InitTableFileFromTableInfo(WidgetData widget, string filePath)
        {
            try
            {
                // A widget whose metadata is not a TableInfo yields null here and the method
                // reports false without touching the file.
                var tableInfo = widget.GetMetadata<TableInfo>();
                if (tableInfo == null)
                    return false;

                // oversized JSON guard
                int declaredRows = tableInfo.Content?.Rows?.Count ?? 0;
                int declaredCols = tableInfo.Content?.Columns?.Count ?? 0;
                long declaredCells = (long)declaredRows * declaredCols;
                // Rows times columns from the stored lists, computed in long. For example, 100 by
                // 100 gives 10000 and passes, while 120 by 100 gives 12000 and is rejected before
                // any file is loaded.
                if (declaredCells > 10000)
                {
                    NLogHelper.LogWarn(LogModuleType.System,
                        $"[TableOverLimit] InitTableFileFromTableInfo 守卫拦截：元数据重建被拒绝 cells={declaredCells} limit=10000 widget={widget.Uuid}");
                    return false;
                }

                var content = tableInfo.Content;

                // 获取表格控件
                var controlTable = GetTableControl(filePath);
                if (controlTable == null || controlTable.CurrentWorksheet == null)
                    return false;

                var sheet = controlTable.CurrentWorksheet;

                // 设置行列数
                sheet.SetRows(content.Rows.Count);
                sheet.SetCols(content.Columns.Count);

                // 设置行高和列宽
                foreach (var row in content.Rows)
                {
                    // Heights and widths are cast to ushort, so each stored value is truncated to
                    // a whole number before it is applied.
                    sheet.SetRowsHeight(row.Index, 1, (ushort)row.Height);
                }

                foreach (var col in content.Columns)
                {
                    sheet.SetColumnsWidth(col.Index, 1, (ushort)col.Width);
                }

                // 设置合并单元格
                foreach (var multiCell in content.MultiCells)
                {
                    // Each stored merge is reapplied using its top-left row and column plus its
                    // row and column spans.
                    sheet.MergeRange(multiCell.RowIndex, multiCell.ColumnIndex, multiCell.RowSpan, multiCell.ColumnSpan);
                }

                // The stored style name falls back to Solid when it does not parse. The border is
                // then applied to all edges of the whole rows by columns range, in the stored
                // colour.
                BorderLineStyle borderLineStyle = BorderLineStyle.Solid;
                if (Enum.TryParse(content.Border.Style, out BorderLineStyle style))
                {
                    borderLineStyle = style;
                }

                // 设置边框样式
                sheet.SetRangeBorders(
                    new RangePosition(0, 0, content.Rows.Count, content.Columns.Count),
                    BorderPositions.All,
                    new RangeBorderStyle(new SolidColor(content.Border.Color), borderLineStyle));

                // 设置单元格内容和样式
                foreach (var cell in content.Cells)
                {
                    // Content is written for every stored cell, even one whose style index is out
                    // of range.
                    sheet.SetCellData(cell.RowIndex, cell.ColIndex, cell.Content);

                    // Style is applied only when the index points inside the stored
                    // TextAttributes. Any other index, such as -1, leaves the cell with content
                    // only.
                    if (cell.TextAttributeIndex >= 0 && cell.TextAttributeIndex < tableInfo.Content.TextAttributes.Count)
                    {
                        var textAttr = tableInfo.Content.TextAttributes[cell.TextAttributeIndex];

                        // Horizontal text maps back as CENTER to Center and RIGHT to Right, and
                        // anything else becomes Left. Vertical text maps as CENTER to Middle and
                        // BOTTOM to Bottom, and anything else, TOP included, becomes Top.
                        var range = new RangePosition(cell.RowIndex, cell.ColIndex, 1, 1);

                        // 解析对齐方式
                        ReoGridHorAlign horAlign = textAttr.HorizontalAlignment.ToUpper() switch
                        {
                            "CENTER" => ReoGridHorAlign.Center,
                            "RIGHT" => ReoGridHorAlign.Right,
                            _ => ReoGridHorAlign.Left
                        };

                        ReoGridVerAlign verAlign = textAttr.VertialAlignment.ToUpper() switch
                        {
                            "CENTER" => ReoGridVerAlign.Middle,
                            "BOTTOM" => ReoGridVerAlign.Bottom,
                            _ => ReoGridVerAlign.Top
                        };

                        // 创建样式
                        var style2 = new WorksheetRangeStyle()
                        {
                            BackColor = new SolidColor(textAttr.BackgroundColor), //背景颜色
                            TextColor = new SolidColor(textAttr.TextColor), //文字颜色
                            FontName = textAttr.Font.Family.FirstOrDefault(), //字体名称
                            FontSize = (float)textAttr.Font.Size, //字体大小
                            HAlign = horAlign, //水平对齐
                            VAlign = verAlign, //垂直对齐
                            Bold = textAttr.Font.IsBold, //是否粗体
                            Italic = textAttr.Font.IsItalic, //是否斜体
                            Underline = textAttr.Font.IsUnderLine, //是否下划线
                            Flag = PlainStyleFlag.BackColor | PlainStyleFlag.TextColor | PlainStyleFlag.FontName |
                                   PlainStyleFlag.FontSize | PlainStyleFlag.HorizontalAlign | PlainStyleFlag.VerticalAlign
                                   | PlainStyleFlag.FontStyleBold | PlainStyleFlag.FontStyleItalic
                                   | PlainStyleFlag.FontStyleStrikethrough | PlainStyleFlag.FontStyleUnderline
                        };

                        // The style is applied to the single cell, and only the fields named in
                        // Flag are written.
                        sheet.SetRangeStyles(range, style2);
                    }
                }

                // 保存表格
                controlTable.Save(filePath);
                // The file is saved in place before true is returned, so a true result means the
                // rebuilt sheet is on disk.
                return true;
            }
            catch (Exception ex)
            {
                // Any exception while rebuilding is logged and reported as false; the file may
                // already be partly changed by then.
                NLogHelper.LogError(LogModuleType.System, "表格文档初始化失败", ex);
                return false;
            }
        }

        private static int GetTextAttributeList(unvell.ReoGrid.Cell cell)
        {
            // 字体不在可用字体列表中时改用默认字体
            if (CustomFontManager.Instance.AllFontList.FirstOrDefault(x => x.FontFamilyName == cell.Style.FontName) == null)
            {
                // The font name is checked against the installed custom font list. When it is
                // missing, the cell's own style is changed to the default font name, not just the
                // output.
                cell.Style.FontName = CustomFontManager.DefaultFontName;
            }

            if (cell.Data != null)
            {
                // The cell data itself is replaced with its trailing-trimmed text, so the saved
                // file loses trailing line breaks too.
                cell.Data = cell.Data.ToString()?.TrimEnd('\r', '\n') ?? string.Empty;
            }

            var index = 0;

            CellFont textCellFont = new CellFont();
            textCellFont.Family = new List<string>() { cell.Style.FontName };
            textCellFont.IsBold = cell.Style.Bold;
            textCellFont.IsItalic = cell.Style.Italic;
            textCellFont.IsUnderLine = cell.Style.Underline;
            // The point size is converted with TableEditWindow.PtToPx, so the stored Font.Size is
            // in that method's output unit rather than points.
            textCellFont.Size = (float)TableEditWindow.PtToPx((double)cell.Style.FontSize);
            // 如果背景色是黑色，但文字色也是黑色或者未设置文字色，则文字色改为红色
            var foreColor = cell.Style.TextColor;
            // When the background is black or transparent and the text is also black or
            // transparent, the stored text colour becomes red so the text does not vanish.
            if ((cell.Style.BackColor == SolidColor.Black || cell.Style.BackColor == SolidColor.Transparent))
            {
                if (cell.Style.TextColor == SolidColor.Black || cell.Style.TextColor == SolidColor.Transparent)
                {
                    foreColor = SolidColor.Red;
                }
            }
            TextAttribute textAttribute = new TextAttribute();
            textAttribute.Font = textCellFont;
            // Alpha is always written as 255 in lowercase hex. For example, RGB 18, 52, 86 becomes
            // "#ff123456".
            textAttribute.TextColor = string.Format("#{0:x2}{1:x2}{2:x2}{3:x2}", 255, foreColor.R, foreColor.G, foreColor.B);
            // Top and Bottom keep their names in upper case. Middle, General and any other value
            // become "CENTER".
            textAttribute.VertialAlignment = cell.Style.VAlign.ToString() switch
            {
                "Top" => cell.Style.VAlign.ToString().ToUpper(),
                "Bottom" => cell.Style.VAlign.ToString().ToUpper(),
                _ => "CENTER"
            };
            // Left, Right and Center keep their names in upper case; General and any other value
            // become "LEFT".
            textAttribute.HorizontalAlignment = cell.Style.HAlign.ToString() switch
            {
                "Left" => cell.Style.HAlign.ToString().ToUpper(),
                "Right" => cell.Style.HAlign.ToString().ToUpper(),
                "Center" => cell.Style.HAlign.ToString().ToUpper(),
                _ => "LEFT"
            };
            textAttribute.BackgroundColor = "#" + cell.Style.BackColor.ToStringHex();

            // Equal styles are stored once. A new style is appended and takes the last index, for
            // example 3 when the list grew to 4 entries.
            if (!textAttributes.Contains(textAttribute, TextAttributeComparer.Default))
            {
                textAttributes.Add(textAttribute);
                index = textAttributes.Count - 1;
            }
            else
            {
                const double epsilon = 0.0001; // 设置适当的误差阈值
                // For an existing style, the index is found by field comparison, with font sizes
                // treated as equal when they differ by less than 0.0001.
                index = textAttributes.FindIndex(x => x.BackgroundColor == textAttribute.BackgroundColor
                                                      && x.HorizontalAlignment == textAttribute.HorizontalAlignment
                                                      && x.TextColor == textAttribute.TextColor
                                                      && x.VertialAlignment == textAttribute.VertialAlignment
                                                      && x.Font.Family.SequenceEqual(textAttribute.Font.Family)
                                                      && x.Font.IsBold == textAttribute.Font.IsBold
                                                      && x.Font.IsItalic == textAttribute.Font.IsItalic
                                                      && x.Font.IsUnderLine == textAttribute.Font.IsUnderLine
                                                      && Math.Abs(x.Font.Size - textAttribute.Font.Size) < epsilon);
            }

            return index;
        }

        /// <summary>
        /// 不依赖 Cell 对象取 textAttribute（空格占位用）。
        /// 入库前只归一化 JSON 数据，不在这里修改样式对象；字体失效时仅替换当前输出的 FontName。
        /// </summary>
        private static int GetTextAttributeIndexByStyle(WorksheetRangeStyle style)
        {
            // Builds the same kind of entry as GetTextAttributeList from a bare style, for
            // positions with no cell object. The worksheet style is not modified; only the output
            // font name is replaced.
            string fontName = style.FontName;
            if (CustomFontManager.Instance.AllFontList.FirstOrDefault(x => x.FontFamilyName == fontName) == null)
            {
                fontName = CustomFontManager.DefaultFontName;
            }

            CellFont textCellFont = new CellFont();
            textCellFont.Family = new List<string>() { fontName };
            textCellFont.IsBold = style.Bold;
            textCellFont.IsItalic = style.Italic;
            textCellFont.IsUnderLine = style.Underline;
            textCellFont.Size = (float)TableEditWindow.PtToPx((double)style.FontSize);
            var foreColor = style.TextColor;
            // Same readability rule as for real cells: black or transparent text on a black or
            // transparent background is stored as red.
            if ((style.BackColor == SolidColor.Black || style.BackColor == SolidColor.Transparent)
                && (style.TextColor == SolidColor.Black || style.TextColor == SolidColor.Transparent))
            {
                foreColor = SolidColor.Red;
            }

            TextAttribute textAttribute = new TextAttribute();
            textAttribute.Font = textCellFont;
            textAttribute.TextColor = string.Format("#{0:x2}{1:x2}{2:x2}{3:x2}", 255, foreColor.R, foreColor.G, foreColor.B);
            textAttribute.VertialAlignment = style.VAlign.ToString() switch
            {
                "Top" => "TOP",
                "Bottom" => "BOTTOM",
                _ => "CENTER"
            };
            textAttribute.HorizontalAlignment = style.HAlign.ToString() switch
            {
                "Left" => "LEFT",
                "Right" => "RIGHT",
                "Center" => "CENTER",
                _ => "LEFT"
            };
            textAttribute.BackgroundColor = "#" + style.BackColor.ToStringHex();

            // Shares the same deduplication as GetTextAttributeList, so a blank position and a
            // filled cell with identical style get the same index.
            if (!textAttributes.Contains(textAttribute, TextAttributeComparer.Default))
            {
                textAttributes.Add(textAttribute);
                return textAttributes.Count - 1;
            }

            const double epsilon = 0.0001;
            return textAttributes.FindIndex(x => x.BackgroundColor == textAttribute.BackgroundColor
                                                  && x.HorizontalAlignment == textAttribute.HorizontalAlignment
                                                  && x.TextColor == textAttribute.TextColor
                                                  && x.VertialAlignment == textAttribute.VertialAlignment
                                                  && x.Font.Family.SequenceEqual(textAttribute.Font.Family)
                                                  && x.Font.IsBold == textAttribute.Font.IsBold
                                                  && x.Font.IsItalic == textAttribute.Font.IsItalic
                                                  && x.Font.IsUnderLine == textAttribute.Font.IsUnderLine
                                                  && Math.Abs(x.Font.Size - textAttribute.Font.Size) < epsilon);
        }

        /// <summary>
        /// 把工作表里 HAlign=General(0) / VAlign=General(0) 的格子固化为显式默认值：
        /// - HAlign 改为 Left，VAlign 改为 Bottom
        /// 不处理已经被显式设置过 Left/Center/Right/Top/Middle/Bottom 的格子。
        /// 同时通过 PlainStyleFlag 让 SetRangeStyles 真的把这两个字段写进 ReoGrid 内部 PlainStyle，
        /// 后续 Save 出来的 JSON/.xlsx 对该格都会落到 HAlign=1 / VAlign=3。
        /// </summary>
        private static void NormalizeUnsetCellAlignments(ReoGridControl tableControl, int rows, int cols)
        {
            // A null control, a null sheet, or a non-positive extent leaves the sheet untouched.
            var sheet = tableControl?.CurrentWorksheet;
            if (sheet == null || rows <= 0 || cols <= 0)
            {
                return;
            }

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var style = sheet.GetCellStyles(r, c);
                    if (style == null)
                    {
                        continue;
                    }

                    // Only General counts as unset. A cell with General horizontal and Top
                    // vertical gets just its horizontal alignment changed.
                    bool hUnset = style.HAlign == ReoGridHorAlign.General;
                    bool vUnset = style.VAlign == ReoGridVerAlign.General;
                    if (!hUnset && !vUnset)
                    {
                        continue;
                    }

                    // 用 Flag 标志 + 赋值 *默认值* 写回，VAlign 路径走 VerticalAlign 标志位
                    // （PlainStyleFlag.VerticalAlign = 0x4000）
                    var newStyle = new WorksheetRangeStyle { Flag = PlainStyleFlag.None };
                    // Each flag is set only for the field that was unset, so SetRangeStyles leaves
                    // any explicitly chosen alignment alone.
                    if (hUnset)
                    {
                        newStyle.Flag |= PlainStyleFlag.HorizontalAlign;
                        newStyle.HAlign = ReoGridHorAlign.Left;
                    }

                    if (vUnset)
                    {
                        newStyle.Flag |= PlainStyleFlag.VerticalAlign;
                        newStyle.VAlign = ReoGridVerAlign.Bottom;
                    }

                    // Run before the cell scan, this decides the stored text. A General vertical
                    // alignment would otherwise map to "CENTER"; after this it is Bottom and is
                    // stored as "BOTTOM".
                    sheet.SetRangeStyles(new RangePosition(r, c, 1, 1), newStyle);
                }
            }
        }

        private static ReoGridControl GetTableControl(string file)
        {
            // Each call creates a new off-screen control, so every load works on its own workbook.
            ReoGridControl tableControl = new ReoGridControl();
            try
            {
                // Sheet tabs and scroll bars are hidden before loading. Only the first sheet shown
                // as CurrentWorksheet is read by the other methods.
                tableControl.SetSettings(WorkbookSettings.View_ShowSheetTabControl, false);
                tableControl.SetSettings(WorkbookSettings.View_ShowHorScroll, false);
                tableControl.SetSettings(WorkbookSettings.View_ShowVerScroll, false);
                tableControl.SetSettings(WorkbookSettings.View_ShowScrolls, false);
                // The format is detected automatically, and UTF-8 is passed as the encoding for
                // formats that need one.
                tableControl.Load(file, unvell.ReoGrid.IO.FileFormat._Auto, System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                // Any load failure is logged and turned into null, the value every caller checks
                // for or passes on.
                NLogHelper.LogError("表格文件加载失败：", e);
                return null;
            }

            return tableControl;
        }

        // ===================== 数据库表格导入辅助静态方法 =====================

        /// <summary>
        /// 准入期行列数规模校验（无公开 ReoGrid 行列 API 的 fallback）。
        /// 返回 true 表示 rows*cols ≤ maxCells；返回 false 表示超限拒绝。
        /// 加载/读取失败时 loadFailed=true 并返回 false。
        /// </summary>
        public static bool IsTableSizeWithinLimit(string filePath, int maxCells, out int rows, out int cols, out bool loadFailed)
        {
            // The out values start at zero, so a failed check always reports 0 rows, 0 columns and
            // a zero cell count.
            rows = 0;
            cols = 0;
            loadFailed = false;
            // A missing or blank path is treated like a failed load, setting loadFailed so callers
            // can tell it apart from an over-limit table.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                loadFailed = true;
                return false;
            }

            ReoGridControl tmp = GetTableControl(filePath);
            if (tmp == null)
            {
                loadFailed = true;
                return false;
            }

            rows = GetRowCount(tmp);
            // Columns are counted the same way as an import, so this check agrees with the extent
            // that InitTableWidgetDataByFilePath will scan.
            cols = GetImportColCount(tmp); // 导入口径：最右非空列，避免尾部空白样式列误判超限
            long total = (long)rows * cols;
            // The limit is inclusive and uses a long product. For example, with maxCells 10000,
            // 200 rows by 50 columns passes and 200 by 60 fails.
            bool ok = total <= maxCells;
            // 仅打统计，下游写 [TableOverLimit]
            NLogHelper.LogInfo(LogModuleType.System,
                $"[TableImport] size check file={Path.GetFileName(filePath)} rows={rows} cols={cols} cells={total} limitCells={maxCells} withinLimit={ok}");
            return ok;
        }

        /// <summary>
        /// 导入正式入口 magic 字节判定。
        /// OpenXML xlsx 是 ZIP，本地文件头必须以 "PK\x03\x04"（0x50 0x4B 0x03 0x04）开头。
        /// 任何 IO 异常或文件过短返回 false。
        /// </summary>
        private static readonly byte[] XlsxLocalFileHeader = { 0x50, 0x4B, 0x03, 0x04 };

        public static bool IsOpenXmlExcelFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            try
            {
                // The file is opened read-only with ReadWrite sharing, so it can be checked while
                // another writer still has it open.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Span<byte> header = stackalloc byte[XlsxLocalFileHeader.Length];
                // With throwOnEndOfStream set, a file shorter than the header throws here and ends
                // up in the catch, returning false.
                int read = fs.ReadAtLeast(header, XlsxLocalFileHeader.Length, throwOnEndOfStream: true);
                // Only the first bytes are compared with the expected header, so this checks the
                // container signature and not whether the workbook content is valid.
                return read == XlsxLocalFileHeader.Length && header.SequenceEqual(XlsxLocalFileHeader);
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.System,
                    $"[TableImport] magic check failed to open file={Path.GetFileName(filePath)} error={ex.Message}");
                return false;
            }
        }

        private static List<TableRow> GetRowList(ReoGridControl tableControl)
        {
            if (tableControl == null)
            {
                return new List<TableRow>();
            }

            // One entry per row up to the content row count, each holding its index and the
            // sheet's current height.
            int rowCount = GetRowCount(tableControl);
            List<TableRow> rowList = new List<TableRow>();
            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return new List<TableRow>();
            }

            for (int i = 0; i < rowCount; i++)
            {
                // Rows are numbered from 0 in order, matching the RowIndex values written into the
                // cell list.
                rowList.Add(new TableRow(i, sheet.GetRowHeight(i)));
            }

            return rowList;
        }

        private static List<TableColumn> GetColumnList(ReoGridControl tableControl)
        {
            if (tableControl == null)
            {
                return new List<TableColumn>();
            }

            List<TableColumn> columnList = new List<TableColumn>();
            // The non-import column count, so trailing styled columns are kept here.
            int colCount = GetColCount(tableControl);
            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return new List<TableColumn>();
            }

            for (int i = 0; i < colCount; i++)
            {
                columnList.Add(new TableColumn(i, sheet.GetColumnWidth(i)));
            }

            return columnList;
        }

        private static List<TableColumn> GetImportColumnList(ReoGridControl tableControl, int columnCount)
        {
            // Uses the count the caller already computed, so the column list and the cell scan
            // share one width.
            if (tableControl == null || columnCount <= 0)
            {
                return new List<TableColumn>();
            }

            var columnList = new List<TableColumn>();
            var sheet = tableControl.CurrentWorksheet;
            if (sheet == null)
            {
                return new List<TableColumn>();
            }

            for (int i = 0; i < columnCount; i++)
            {
                columnList.Add(new TableColumn(i, sheet.GetColumnWidth(i)));
            }

            return columnList;
        }


        // ===== 以下为脚本库步骤所需方法 =====
        /// <summary>
        /// 根据数据源初始化构件（供脚本库步骤使用）
        /// </summary>
        /// <param name="widget"></param>
        /// <param name="templateExcelPath"></param>
        /// <returns></returns>
        public static WidgetData InitDataBaseWidgetDataByFilePath(WidgetData widget, string templateExcelPath)
        {
            // 【防形状漂移】同 InitTableWidgetDataByFilePath，方法入口清空静态集合。
            multiCells.Clear();
            // Same static-list reset as the table path, needed because GetCellsList below appends
            // to both lists.
            textAttributes.Clear();

            string tFileName = $"{widget.Uuid}.xlsx"; //创建的文件名称
            //复制一份
            string tableFilePath = CreateDataBaseFile(tFileName, templateExcelPath);
            // Built like the table metadata, but stored as DataBaseInfos in the database media
            // folder, always with the non-import column rule, and without resizing or saving the
            // copy.
            var dataBaseInfos = new DataBaseInfos();
            var dataBaseContent = dataBaseInfos.Content;

            // If the copy or the load fails, the control is null. The row, column and cell getters
            // then return empty lists, and the border becomes solid red.
            ReoGridControl controlTable = GetTableControl(tableFilePath);
            dataBaseContent.Rows = GetRowList(controlTable);
            dataBaseContent.Columns = GetColumnList(controlTable);
            dataBaseContent.Cells = GetCellsList(controlTable);
            //初始化表格边框
            dataBaseContent.Border = GetTableBorder(controlTable);
            dataBaseContent.TextAttributes = new List<TextAttribute>(textAttributes);
            dataBaseContent.MultiCells = new List<MultiCell>(multiCells);
            dataBaseInfos.Content = dataBaseContent;
            widget.Metadata = dataBaseInfos;
            widget.OriginalDataSource = tableFilePath;
            return widget;
        }

        private static string CreateDataBaseFile(string targetName, string templateExcelPath)
        {
            try
            {
                string oldExcelPath =
                    Path.Combine(CommonFolderHelper.DataBaseMediaFolder, templateExcelPath);
                string newExcelPath = Path.Combine(CommonFolderHelper.DataBaseMediaFolder, targetName);
                // The copy overwrites any existing file of the same name, so re-initializing a
                // widget replaces its earlier copy.
                File.Copy(oldExcelPath, newExcelPath, true);
                return newExcelPath;
            }
            catch (Exception exception)
            {
                NLogHelper.LogError(LogModuleType.System, "数据库文档创建文件失败", exception);
                return "";
            }
        }

        /// <summary>
        /// 初始化构件数据
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static WidgetData InitWidgetDataByFilePath(string filePath, MediaTypeEnum type)
        {
            // The extension is the text after the last dot and the name is the text after the last
            // backslash. For "D:\media\a.b.png" that gives "png" and "a.b.png".
            var arrS = filePath.Split('.');
            string extension = arrS[arrS.Length - 1];
            var arrS1 = filePath.Split('\\');
            string fileName = arrS1[arrS1.Length - 1];
            WidgetData bw = new WidgetData();
            bw.Name = fileName; //文件名称
            bw.OriginalDataSource = filePath; //原始路径
            bw.Type = type.ToString(); //文件类型
            // The media folder is created on demand so the copies below have a destination.
            string mediaFileFolder = CommonFolderHelper.MediaFolder; //素材文件夹
            if (!Directory.Exists(mediaFileFolder))
            {
                Directory.CreateDirectory(mediaFileFolder);
            }

            switch (type)
            {
                case MediaTypeEnum.PICTURE:
                    // Pictures and videos are stored under their MD5 plus extension, and the
                    // source file is copied to that name in the media folder.
                    bw.DataSource = FileManager.GetMD5WithFilePath(filePath, true) + "." + extension; //文件md5
                    bw.Duration = 10000;
                    bw.FileSize = FileManager.GetFileSizeByFilePath(filePath); //文件大小
                    bw.RepeatCount = 1;
                    //文件拷贝到程序目录
                    FileManager.CopyFile(filePath, mediaFileFolder + "\\" + bw.DataSource);
                    break;
                case MediaTypeEnum.GIF:
                    // GIFs get the same MD5-based DataSource but are not copied here and get no
                    // Duration. Types not listed keep only name, path and type.
                    string md5 = FileManager.GetMD5WithFilePath(filePath, true);
                    bw.FileSize = FileManager.GetFileSizeByFilePath(filePath); //文件大小
                    bw.DataSource = md5 + "." + extension; //文件md5
                    bw.RepeatCount = 1;
                    break;
                case MediaTypeEnum.VIDEO:
                    bw.DataSource = FileManager.GetMD5WithFilePath(filePath, true) + "." + extension; //文件md5
                    bw.FileSize = FileManager.GetFileSizeByFilePath(filePath); //文件大小
                    bw.Duration = 10000;
                    bw.RepeatCount = 1;
                    //文件拷贝到程序目录
                    FileManager.CopyFile(filePath, mediaFileFolder + "\\" + bw.DataSource);
                    break;
            }

            return bw;
        }

        /// <summary>
        /// 初始化构件数据
        /// </summary>
        /// <returns></returns>
        public WidgetData InitWidgetDataByFilePath(WidgetMediaStore item)
        {
            MediaStoreType type = item.FileExtendType;
            string filePath = item.FilePath;
            var arrS = filePath.Split('.');
            string extension = arrS[arrS.Length - 1];
            var arrS1 = filePath.Split('\\');
            string fileName = arrS1[arrS1.Length - 1];
            WidgetData bw = new WidgetData();
            bw.Name = fileName; //文件名称
            bw.OriginalDataSource = filePath; //原始路径
            // The store type name is parsed case-insensitively into the media enum, so Picture
            // becomes PICTURE; a name with no match makes Enum.Parse throw.
            bw.Type = Enum.Parse<MediaTypeEnum>(type.ToString(), true).ToString(); //文件类型（协议写法，如 PICTURE）
            bw.AiGenerated = item.IsAiGenerated;
            // Unlike the static overload, this uses the MD5, size and thumbnail already held by
            // the store item and copies no file.
            switch (type)
            {
                case MediaStoreType.Picture:
                    bw.DataSource = $"{item.Md5}.{extension}"; //文件md5
                    bw.Duration = 10000;
                    bw.FileSize = item.FileSize;
                    bw.RepeatCount = 1;
                    bw.ShowPic = item.ThumbnailPath;
                    break;
                case MediaStoreType.Gif:
                    string md5 = item.Md5;
                    bw.FileSize = item.FileSize;
                    bw.DataSource = $"{md5}.{extension}"; //文件md5
                    bw.RepeatCount = 1;
                    bw.ShowPic = item.ThumbnailPath;
                    break;
                case MediaStoreType.Video:
                    bw.DataSource = $"{item.Md5}.{extension}"; //文件md5
                    bw.FileSize = item.FileSize;
                    bw.Duration = 10000;
                    bw.RepeatCount = 1;
                    bw.ShowPic = item.ThumbnailPath;
                    break;
            }

            return bw;
        }

        public bool GetGif(string _imgPath, ref int width, ref int height)
        {
            // The whole file is read into memory before the header is checked.
            FileStream imgFs = new FileStream(_imgPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            MemoryStream ms = new MemoryStream();
            imgFs.CopyTo(ms);
            imgFs.Close();
            //图片字符串转byte数组
            byte[] imgBuffer = new byte[ms.Length];
            ms.Position = 0;
            ms.Read(imgBuffer, 0, Convert.ToInt32(ms.Length));

            // A file whose first three bytes do not read as "gif" in any letter case returns false
            // and leaves width and height unchanged.
            if (!System.Text.Encoding.ASCII.GetString(imgBuffer, 0, 3).ToLower().Equals("gif"))
            {
                ms.Dispose();
                ms.Close();
                return false;
            }

            // Width and height are read from byte offsets 6 and 8 of the GIF logical screen
            // descriptor. BitConverter uses machine byte order, which matches the format's
            // little-endian fields on little-endian machines.
            width = BitConverter.ToUInt16(imgBuffer, 6);
            height = BitConverter.ToUInt16(imgBuffer, 8);
            ms.Dispose();
            ms.Close();
            return true;
        }
    }
}
