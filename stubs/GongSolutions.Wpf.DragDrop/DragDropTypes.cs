// Stand-in for the GongSolutions.Wpf.DragDrop library, which NuGet doesn't serve here: the handler
// interfaces and the drag/drop information that the UI parts' handlers read.
using System.Windows;
using System.Windows.Controls;

namespace GongSolutions.Wpf.DragDrop;

public interface IDropTarget
{
    void DragOver(IDropInfo dropInfo);

    void DragLeave(IDropInfo dropInfo);

    void Drop(IDropInfo dropInfo);
}

public interface IDragSource
{
    bool CanStartDrag(DragInfo dragInfo);

    /// <summary>Sets dragInfo.Data and dragInfo.Effects; no data or no effect cancels the drag.</summary>
    void StartDrag(DragInfo dragInfo);

    void Dropped(IDropInfo dropInfo);
}

public interface IDropInfo
{
    DragInfo DragInfo { get; }

    object Data { get; }

    Point DropPosition { get; }

    UIElement VisualTarget { get; }

    DragDropEffects Effects { get; set; }
}

public class DragInfo
{
    public DragInfo(UIElement visualSource, object originalSource)
    {
        VisualSource = visualSource;
        // In an ItemsControl the dragged item is the data of the container under the mouse;
        // elsewhere it is the source's DataContext.
        if (visualSource is ItemsControl itemsControl)
        {
            var container = ItemsControl.ContainerFromElement(itemsControl, originalSource as DependencyObject);
            SourceItem = container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container);
        }
        else
        {
            SourceItem = (visualSource as FrameworkElement)?.DataContext;
        }
    }

    public UIElement VisualSource { get; }

    public object SourceItem { get; }

    public object Data { get; set; }

    public DragDropEffects Effects { get; set; }
}

public class DropInfo : IDropInfo
{
    public DropInfo(UIElement visualTarget, DragEventArgs e, DragInfo dragInfo)
    {
        VisualTarget = visualTarget;
        DragInfo = dragInfo;
        DropPosition = e.GetPosition(visualTarget);
        Data = e.Data.GetDataPresent(DragDrop.DataFormat) ? e.Data.GetData(DragDrop.DataFormat) : e.Data;
    }

    public DragInfo DragInfo { get; }

    public object Data { get; }

    public Point DropPosition { get; }

    public UIElement VisualTarget { get; }

    public DragDropEffects Effects { get; set; }
}
