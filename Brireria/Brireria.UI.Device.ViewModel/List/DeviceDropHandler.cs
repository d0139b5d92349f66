/*
 * Drop target for the device tree, built on GongSolutions drag-and-drop. DragOver and Drop both
 * resolve the group under the pointer with TargetGroup and apply the same test: the dragged item
 * must be a device whose Pid differs from that group's Id. This keeps the Move effect shown while
 * dragging consistent with what Drop actually does. Drop logs the move and hands it to
 * DeviceListService.
 */
using System.Windows;
using Brireria.Base.Log;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using GongSolutions.Wpf.DragDrop;

namespace Brireria.UI.Device.ViewModel.List
{
    /// <summary>
    /// 设备树的拖放：把设备拖到分组上，设备移入该分组
    /// </summary>
    public class DeviceDropHandler : IDropTarget
    {
        private readonly AbsDeviceListViewModel _viewModel;

        public DeviceDropHandler(AbsDeviceListViewModel viewModel)
        {
            _viewModel = viewModel;
        }

        public void DragOver(IDropInfo dropInfo)
        {
            var group = TargetGroup(dropInfo);
            // Dropping a device onto its own group, or onto another device in the same group,
            // shows no-drop, because the Pid equals the resolved group's Id.
            dropInfo.Effects = dropInfo.Data is TreeDeviceItemModel device && group != null && device.Pid != group.Id
                ? DragDropEffects.Move
                : DragDropEffects.None;
        }

        public void DragLeave(IDropInfo dropInfo)
        {
        }

        public void Drop(IDropInfo dropInfo)
        {
            var group = TargetGroup(dropInfo);
            if (dropInfo.Data is TreeDeviceItemModel device && group != null && device.Pid != group.Id)
            {
                NLogHelper.LogInfo($"拖动设备 {device.SN} 到分组 {group.Name}");
                DeviceListService.Instance.MoveDeviceToGroup(device, group);
            }
        }

        /// <summary>
        /// 放下处的分组：放在分组上即该分组，放在设备上即设备所在的分组
        /// </summary>
        private TreeGroupItemModel TargetGroup(IDropInfo dropInfo)
        {
            var element = dropInfo.VisualTarget.InputHitTest(dropInfo.DropPosition) as FrameworkElement;
            // Empty space and unrecognized elements fall back to the root TreeViewItems group, and
            // so does a device whose Pid matches no known group.
            return element?.DataContext switch
            {
                TreeGroupItemModel group => group,
                TreeDeviceItemModel device => DeviceListService.Instance.QueryGroup(device.Pid) ?? _viewModel.TreeViewItems,
                _ => _viewModel.TreeViewItems,
            };
        }
    }
}
