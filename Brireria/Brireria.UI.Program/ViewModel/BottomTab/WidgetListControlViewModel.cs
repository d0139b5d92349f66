/*
 * Fills the widget tab with one draggable item per entry of a fixed table of eight media types and
 * their display names.
 */
using System.Collections.ObjectModel;
using Brireria.UI.Program.Models;

namespace Brireria.UI.Program.ViewModel.BottomTab;

/// <summary>
/// 组件页签：编辑器的组件（文本、炫彩文字、时钟、倒计时、天气、表格、网页），拖到画布即放进窗口
/// </summary>
public class WidgetListControlViewModel : AbsTabWidgetListControlViewModel
{
    /// <summary>
    /// The order of this table is the order of the items in the tab; the names are fixed labels,
    /// not resource lookups.
    /// </summary>
    private static readonly (MediaType Type, string Name)[] Widgets =
    {
        (MediaType.Text, "文本"), (MediaType.ColorfulText, "炫彩文字"), (MediaType.DigitalClock, "数字时钟"),
        (MediaType.AnalogClock, "模拟时钟"), (MediaType.CountDown, "倒计时"), (MediaType.Weather, "天气"),
        (MediaType.Table, "表格"), (MediaType.Html, "网页"),
    };

    public ObservableCollection<DragWidgetItem<DragItemData>> WidgetItems { get; } = new ObservableCollection<DragWidgetItem<DragItemData>>();

    public override void OnRefreshList()
    {
        // Clearing first keeps repeated refreshes from duplicating the items.
        WidgetItems.Clear();
        foreach (var (type, name) in Widgets)
        {
            WidgetItems.Add(new DragWidgetItem<DragItemData>(WidgetTabType.Widget, new DragItemData { MediaType = type, Name = name }));
        }
    }
}
