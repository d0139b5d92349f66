namespace Brireria.UI.Program.Models;

/// <summary>
/// 底部页签（媒体、组件）中可拖到画布上的一项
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
/// 拖动项的公共部分（所在页签）
/// </summary>
public abstract class AbsDragWidgetItem
{
    protected AbsDragWidgetItem(WidgetTabType tabType)
    {
        TabType = tabType;
    }

    public WidgetTabType TabType { get; }
}

/// <summary>
/// 拖动项，ItemData 为媒体库文件（WidgetMediaStore）或组件（DragItemData）
/// </summary>
public class DragWidgetItem<T> : AbsDragWidgetItem
{
    public DragWidgetItem(WidgetTabType tabType, T itemData) : base(tabType)
    {
        ItemData = itemData;
    }

    public T ItemData { get; }
}

/// <summary>
/// 组件页签中的一个组件
/// </summary>
public class DragItemData
{
    public MediaType MediaType { get; set; }

    public string Name { get; set; } = string.Empty;
}
