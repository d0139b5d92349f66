/*
 * Drag source and drop target for the media library list, built on GongSolutions.Wpf.DragDrop. The
 * source offers the dragged WidgetMediaStore itself, with copy or move allowed. The target decides
 * by where the drop lands: outside an ItemsControl it publishes AddMediaToScreenMessage with the
 * data; inside one it reorders the shown collection and, if that is a different collection,
 * AllFileItems as well.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Base.MessageCenter;
using Brireria.UI.Program.Models;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 媒体库列表的拖动源：可上屏的文件拖到画布（复制）或在列表内移动
    /// </summary>
    public class MediumDragHandler : IDragSource
    {
        /// <summary>当前节目的宽高</summary>
        public int ProgramWidth { get; set; }

        public int ProgramHeight { get; set; }

        public ObservableCollection<WidgetMediaStore> AllFileItems { get; set; } = new ObservableCollection<WidgetMediaStore>();

        public bool CanStartDrag(DragInfo dragInfo)
        {
            // Only library files marked CanAddToScreen can be dragged.
            return dragInfo.SourceItem is WidgetMediaStore item && item.CanAddToScreen;
        }

        public void StartDrag(DragInfo dragInfo)
        {
            dragInfo.Data = dragInfo.SourceItem;
            // Both effects are offered; DragOver on the target picks which one applies.
            dragInfo.Effects = DragDropEffects.Copy | DragDropEffects.Move;
        }

        public void Dropped(IDropInfo dropInfo)
        {
        }
    }

    /// <summary>
    /// 媒体库列表的放置目标：列表内拖动排序（显示的列表与全部文件同步移动）；
    /// 画布上（非列表）放下媒体库文件或组件页签的组件时发 AddMediaToScreenMessage，由编辑页放进选中窗口或新窗口
    /// </summary>
    public class MediumDropHandler : IDropTarget
    {
        public ObservableCollection<WidgetMediaStore> AllFileItems { get; set; } = new ObservableCollection<WidgetMediaStore>();

        public void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.VisualTarget is not System.Windows.Controls.ItemsControl)
            {
                // Outside the list, library files and component-tab items can be dropped as a
                // copy.
                dropInfo.Effects = dropInfo.Data is WidgetMediaStore or DragWidgetItem<DragItemData> ? DragDropEffects.Copy : DragDropEffects.None;
                return;
            }
            // Inside the list, only library files can be dropped, as a move.
            dropInfo.Effects = dropInfo.Data is WidgetMediaStore ? DragDropEffects.Move : DragDropEffects.None;
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.VisualTarget is not System.Windows.Controls.ItemsControl)
            {
                // The data goes out unchecked; DragOver has already limited which drops can reach
                // this point.
                MessageCenter.Instance.Publish(this, new MessageEventArgs("AddMediaToScreenMessage", dropInfo.Data));
                return;
            }
            if (dropInfo.Data is not WidgetMediaStore item || dropInfo.VisualTarget is not System.Windows.Controls.ItemsControl itemsControl)
            {
                return;
            }
            // Finds the list item under the drop point; dropping on empty space gives a null
            // target.
            var container = System.Windows.Controls.ItemsControl.ContainerFromElement(itemsControl, itemsControl.InputHitTest(dropInfo.DropPosition) as DependencyObject);
            var target = container == null ? null : itemsControl.ItemContainerGenerator.ItemFromContainer(container) as WidgetMediaStore;
            // If ItemsSource is not an ObservableCollection, Move receives null and does nothing.
            Move(itemsControl.ItemsSource as ObservableCollection<WidgetMediaStore>, item, target);
            // When the list shows a filtered collection, AllFileItems gets the same move by item
            // identity, keeping both orders in line.
            if (!ReferenceEquals(itemsControl.ItemsSource, AllFileItems))
            {
                Move(AllFileItems, item, target);
            }
        }

        private static void Move(ObservableCollection<WidgetMediaStore> items, WidgetMediaStore item, WidgetMediaStore target)
        {
            if (items == null)
            {
                return;
            }
            int from = items.IndexOf(item);
            // A null target moves the item to the end. For [A,B,C] with A dropped on B: from 0, to
            // 1, giving [B,A,C]. An item or target missing from the collection gives -1 and no
            // move.
            int to = target == null ? items.Count - 1 : items.IndexOf(target);
            if (from >= 0 && to >= 0 && from != to)
            {
                items.Move(from, to);
            }
        }
    }
}
