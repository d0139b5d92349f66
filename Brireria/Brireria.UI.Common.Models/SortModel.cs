namespace Brireria.UI.Common.Models;

/// <summary>
/// 媒体列表的排序方式
/// </summary>
public class SortModel
{
}
