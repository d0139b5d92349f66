/*
 * Models the entries that can be dragged from the bottom tabs onto the canvas. An enum gives the
 * tab kind and another the widget kinds offered in the widget tab. A checkable base class holds
 * the tab kind, and a generic subclass carries the entry's data: a media file or a widget
 * descriptor. DragData on each entry decides what the canvas receives on drop.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.Program.Models;

/// <summary>
/// 底部标签的种类（拖到画布的条目来自哪里）
/// </summary>
public enum WidgetTabType
{
    Media,
    Widget,
}

/// <summary>
/// 组件页签中的组件类型
/// </summary>
public enum MediaType
{
    Text,
    TextLink,
    TextQueue,
    ColorfulText,
    DigitalClock,
    AnalogClock,
    CountDown,
    Weather,
    Table,
    Html,
}

/// <summary>
/// 可拖到画布上的列表条目，可选中
/// </summary>
public abstract class AbsDragWidgetItem : ViewModelBase
{
    private bool _isChecked;

    /// <summary>
    /// The tab type is fixed at construction, and the generic subclass uses it to choose what
    /// DragData returns.
    /// </summary>
    protected AbsDragWidgetItem(WidgetTabType tabType)
    {
        TabType = tabType;
    }

    public WidgetTabType TabType { get; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    /// <summary>
    /// 拖放时交给画布的数据：媒体为 WidgetMediaStore，组件为条目本身（画布按 DragWidgetItem&lt;DragItemData&gt; 建组件）
    /// </summary>
    public abstract object? DragData { get; }
}

/// <summary>
/// 带数据的条目：媒体库中的一个文件（WidgetMediaStore）或组件页签中的一个组件（DragItemData）
/// </summary>
public class DragWidgetItem<T> : AbsDragWidgetItem
{
    public DragWidgetItem(WidgetTabType tabType, T itemData) : base(tabType)
    {
        ItemData = itemData;
    }

    public T ItemData { get; }

    public override object? DragData => TabType == WidgetTabType.Widget ? this : ItemData;
}

/// <summary>
/// 组件页签中的一个组件
/// </summary>
public class DragItemData
{
    public MediaType MediaType { get; set; }

    public string Name { get; set; } = string.Empty;
}
