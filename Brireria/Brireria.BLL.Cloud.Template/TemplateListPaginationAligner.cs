/*
 * Helps a template grid end on a full row by asking for one more page when the last row is only
 * partly filled.
 */
namespace Brireria.BLL.Cloud.Template;

/// <summary>
/// 模版列表按整行补页：最后一行未排满且还有下一页时再取一页
/// </summary>
public static class TemplateListPaginationAligner
{
    public static bool NeedsAnotherPage(int itemCount, int columnsPerRow, bool hasMore)
    {
        // Example: 20 items in 3 columns leave 20 % 3 = 2, so another page is fetched if hasMore
        // is true. With 4 columns the remainder is 0, so no page is fetched.
        return hasMore && columnsPerRow > 0 && itemCount % columnsPerRow != 0;
    }

    /// <summary>
    /// 内容区宽度能放下的列数，至少 1
    /// </summary>
    public static int EstimateColumnsPerRow(double contentWidth, double itemSlotWidth)
    {
        if (itemSlotWidth <= 0 || double.IsNaN(contentWidth))
        {
            return 1;
        }

        // Example: 1000 / 240 = 4.17 floors to 4 columns; 100 / 240 floors to 0 and is raised to
        // 1.
        return Math.Max(1, (int)Math.Floor(contentWidth / itemSlotWidth));
    }
}
