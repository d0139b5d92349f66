/*
 * Maps a cloud template sequence, in one pass, to a ready list of card view models.
 */
using Brireria.BLL.Cloud.Template;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.Adapter;

/// <summary>
/// 云端模版转为列表卡片（没有 id 的丢弃）
/// </summary>
public static class TemplateResizeAdapter
{
    /// <summary>
    /// A null sequence gives an empty list. Items with a null, empty or whitespace Id are dropped,
    /// and the rest keep their order.
    /// </summary>
    public static IReadOnlyList<TemplateItemViewModel> ToItemViewModels(IEnumerable<TemplateItem>? items) =>
        (items ?? Enumerable.Empty<TemplateItem>())
        .Where(x => !string.IsNullOrWhiteSpace(x.Id))
        .Select(x => new TemplateItemViewModel(x))
        .ToList();
}
