// Stand-in for GongSolutions.Wpf.DragDrop's attached DragDrop behaviour: IsDragSource/DragHandler
// start a real WPF drag (System.Windows.DragDrop.DoDragDrop); IsDropTarget/DropHandler hand the
// target's drag events to the IDropTarget. As in the library, the outermost drop target under the
// mouse handles the event (preview events), and positions are relative to it.
using System.Windows;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Attached properties that make elements drag sources and drop targets. A left press stores the
/// start point and a DragInfo in static fields, shared with the drop side. A move past the system
/// drag distance takes Data and Effects from the DragHandler, or else from the pressed item. It
/// then runs a WPF DoDragDrop under a private data format. Each drop-target preview event builds a
/// DropInfo, passes it to the DropHandler and copies back its Effects; a drop also calls the
/// source's Dropped.
/// </summary>
public static class DragDrop
{
    internal const string DataFormat = "GongSolutions.Wpf.DragDrop";

    private static DragInfo s_dragInfo;
    private static Point? s_dragStart;

    public static readonly DependencyProperty IsDragSourceProperty = DependencyProperty.RegisterAttached(
        "IsDragSource", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDragSourceChanged));

    public static readonly DependencyProperty DragHandlerProperty = DependencyProperty.RegisterAttached(
        "DragHandler", typeof(IDragSource), typeof(DragDrop));

    public static readonly DependencyProperty IsDropTargetProperty = DependencyProperty.RegisterAttached(
        "IsDropTarget", typeof(bool), typeof(DragDrop), new UIPropertyMetadata(false, OnIsDropTargetChanged));

    public static readonly DependencyProperty DropHandlerProperty = DependencyProperty.RegisterAttached(
        "DropHandler", typeof(IDropTarget), typeof(DragDrop));

    public static bool GetIsDragSource(UIElement target) => (bool)target.GetValue(IsDragSourceProperty);
    public static void SetIsDragSource(UIElement target, bool value) => target.SetValue(IsDragSourceProperty, value);
    public static IDragSource GetDragHandler(UIElement target) => (IDragSource)target.GetValue(DragHandlerProperty);
    public static void SetDragHandler(UIElement target, IDragSource value) => target.SetValue(DragHandlerProperty, value);
    public static bool GetIsDropTarget(UIElement target) => (bool)target.GetValue(IsDropTargetProperty);
    public static void SetIsDropTarget(UIElement target, bool value) => target.SetValue(IsDropTargetProperty, value);
    public static IDropTarget GetDropHandler(UIElement target) => (IDropTarget)target.GetValue(DropHandlerProperty);
    public static void SetDropHandler(UIElement target, IDropTarget value) => target.SetValue(DropHandlerProperty, value);

    private static void OnIsDragSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        element.PreviewMouseLeftButtonDown -= DragSource_PreviewMouseLeftButtonDown;
        element.PreviewMouseMove -= DragSource_PreviewMouseMove;
        element.PreviewMouseLeftButtonUp -= DragSource_PreviewMouseLeftButtonUp;
        if ((bool)e.NewValue)
        {
            element.PreviewMouseLeftButtonDown += DragSource_PreviewMouseLeftButtonDown;
            element.PreviewMouseMove += DragSource_PreviewMouseMove;
            element.PreviewMouseLeftButtonUp += DragSource_PreviewMouseLeftButtonUp;
        }
    }

    private static void OnIsDropTargetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element) return;
        element.PreviewDragEnter -= DropTarget_PreviewDragOver;
        element.PreviewDragOver -= DropTarget_PreviewDragOver;
        element.PreviewDragLeave -= DropTarget_PreviewDragLeave;
        element.PreviewDrop -= DropTarget_PreviewDrop;
        if ((bool)e.NewValue)
        {
            element.AllowDrop = true;
            element.PreviewDragEnter += DropTarget_PreviewDragOver;
            element.PreviewDragOver += DropTarget_PreviewDragOver;
            element.PreviewDragLeave += DropTarget_PreviewDragLeave;
            element.PreviewDrop += DropTarget_PreviewDrop;
        }
    }

    private static void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        s_dragStart = e.GetPosition((IInputElement)sender);
        s_dragInfo = new DragInfo((UIElement)sender, e.OriginalSource);
    }

    private static void DragSource_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        s_dragStart = null;
        s_dragInfo = null;
    }

    private static void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (s_dragStart is not Point start || s_dragInfo == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        var delta = e.GetPosition((IInputElement)sender) - start;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var dragInfo = s_dragInfo;
        s_dragStart = null;
        var handler = GetDragHandler((UIElement)sender);
        if (handler == null)
        {
            // The library's default: the dragged item itself, copied or moved.
            dragInfo.Data = dragInfo.SourceItem;
            dragInfo.Effects = dragInfo.Data != null ? DragDropEffects.Copy | DragDropEffects.Move : DragDropEffects.None;
        }
        else if (handler.CanStartDrag(dragInfo))
        {
            handler.StartDrag(dragInfo);
        }

        if (dragInfo.Data == null || dragInfo.Effects == DragDropEffects.None)
        {
            s_dragInfo = null;
            return;
        }

        try
        {
            System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(DataFormat, dragInfo.Data), dragInfo.Effects);
        }
        finally
        {
            s_dragInfo = null;
        }
    }

    private static void DropTarget_PreviewDragOver(object sender, DragEventArgs e)
    {
        var target = (UIElement)sender;
        var dropInfo = new DropInfo(target, e, s_dragInfo);
        // With no DropHandler set, Effects stays None in this stub and nothing can be dropped,
        // unlike the library, which then uses its default drop handler.
        GetDropHandler(target)?.DragOver(dropInfo);
        e.Effects = dropInfo.Effects;
        e.Handled = true;
    }

    private static void DropTarget_PreviewDragLeave(object sender, DragEventArgs e)
    {
        var target = (UIElement)sender;
        GetDropHandler(target)?.DragLeave(new DropInfo(target, e, s_dragInfo));
        e.Handled = true;
    }

    private static void DropTarget_PreviewDrop(object sender, DragEventArgs e)
    {
        var target = (UIElement)sender;
        var dropInfo = new DropInfo(target, e, s_dragInfo);
        GetDropHandler(target)?.Drop(dropInfo);
        if (s_dragInfo?.VisualSource is UIElement source)
            GetDragHandler(source)?.Dropped(dropInfo);
        e.Effects = dropInfo.Effects;
        e.Handled = true;
    }
}
