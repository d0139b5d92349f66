/*
 * Reorders an ObservableCollection bound to an ItemsControl by dragging within the same list.
 * DragOver offers a move only for items of type T. Drop finds the item under the drop point, moves
 * the dragged item to that item's index and raises DataChanged.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Program.Models;

/// <summary>
/// 列表内拖动排序：把拖来的项移到放下处那一项的位置，然后发 DataChanged
/// </summary>
public class DropHandler<T> : IDropTarget where T : class
{
    public event EventHandler DataChanged;

    public void DragOver(IDropInfo dropInfo)
    {
        dropInfo.Effects = dropInfo.Data is T ? DragDropEffects.Move : DragDropEffects.None;
    }

    public void DragLeave(IDropInfo dropInfo)
    {
    }

    public void Drop(IDropInfo dropInfo)
    {
        if (dropInfo.Data is not T item || dropInfo.VisualTarget is not ItemsControl itemsControl
            || itemsControl.ItemsSource is not ObservableCollection<T> items)
        {
            return;
        }
        var container = ItemsControl.ContainerFromElement(itemsControl, itemsControl.InputHitTest(dropInfo.DropPosition) as DependencyObject);
        var target = container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container) as T;
        int from = items.IndexOf(item);
        // When no item container is hit, as in empty space below the items, the item moves to the
        // last index.
        int to = target == null ? items.Count - 1 : items.IndexOf(target);
        // Nothing moves and DataChanged does not fire when either item is missing from the
        // collection or the target is the dragged item itself.
        if (from < 0 || to < 0 || from == to)
        {
            return;
        }
        items.Move(from, to);
        DataChanged?.Invoke(this, EventArgs.Empty);
    }
}
