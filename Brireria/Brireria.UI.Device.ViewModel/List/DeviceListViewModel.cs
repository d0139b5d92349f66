/*
 * View model of the device tree, adding group creation, group renaming, the per-device context
 * menu and add-by-IP on top of AbsDeviceListViewModel. The constructor wires the commands and
 * subscribes SearchDevicesHandle to DeviceTreeChanged. The first OnLoaded starts the service's
 * Init without awaiting it. Dialogs opened from here are modal, owned by the main window when it
 * is loaded.
 */
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Device.View;
using Microsoft.Practices.Composite.Presentation.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brireria.UI.Device.ViewModel.List
{
    /// <summary>
    /// 主窗口左侧的设备树：设备发现结果经 DeviceListService.DeviceTreeChanged 交给 SearchDevicesHandle，
    /// 分组、设备右键菜单与按 IP 添加设备在此实现。
    /// </summary>
    public class DeviceListViewModel : AbsDeviceListViewModel
    {
        /// <summary>
        /// Ensures Init is started at most once, even if the control is loaded again.
        /// </summary>
        private bool _isInitStarted;

        public DeviceListViewModel()
        {
            RightClickCommand = new DelegateCommand<object>(RightClick, o => true);
            AddGroupCommand = new DelegateCommand<object>(_ => AddGroup(), o => true);
            AddDeviceCommand = new DelegateCommand<object>(_ => AddDeviceAction(), o => true);
            RefreshCommand = new DelegateCommand<object>(_ => _deviceListService.SearchDevicesAsync(), o => true);
            _deviceListService.DeviceTreeChanged += SearchDevicesHandle;
        }

        /// <summary>
        /// 新建分组
        /// </summary>
        public ICommand AddGroupCommand { get; }

        /// <summary>
        /// 按 IP 添加设备
        /// </summary>
        public ICommand AddDeviceCommand { get; }

        /// <summary>
        /// 重新搜索设备
        /// </summary>
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// 设备树显示后恢复已知设备并搜索一次
        /// </summary>
        public override void OnLoaded()
        {
            base.OnLoaded();
            if (!_isInitStarted)
            {
                _isInitStarted = true;
                // Init is not awaited, so loading returns at once and any failure of that task is
                // not observed here.
                _ = _deviceListService.Init();
            }
        }

        protected override void OnAddGroup()
        {
            // With no root item yet, the service's tree model is used as the parent; the new group
            // is a main group given the first free default name.
            AddGroup(TreeViewItems ?? _deviceListService.DeviceTreeModel, NewGroupName(TreeViewItems ?? _deviceListService.DeviceTreeModel), GroupType.MainGroup);
        }

        protected override void OnAddSubGroup(TreeGroupItemModel group)
        {
            AddGroup(group, NewGroupName(group), GroupType.SubGroup);
        }

        /// <summary>
        /// 同一上级分组下已有同名的其他分组
        /// </summary>
        protected override bool OnCheckGroupNameExists(TreeItemModel deviceGroup)
        {
            var parent = _deviceListService.QueryGroup(deviceGroup.Pid);
            // Only direct siblings under the same parent are compared, so one name may exist under
            // different parents; a group whose parent cannot be found never counts as a duplicate.
            return parent != null && parent.Children.Any(x => x.IsGroup && x != deviceGroup && x.Name == deviceGroup.Name);
        }

        /// <summary>
        /// 分组重命名结束：名称为空或与同级分组重名时恢复原名
        /// </summary>
        public void CommitGroupName(TreeGroupItemModel group, string name)
        {
            var oldName = group.Name;
            // The trimmed name is written to the group first, because the duplicate check reads
            // the group's current Name.
            group.Name = name?.Trim();
            if (string.IsNullOrEmpty(group.Name) || CheckGroupNameExists(group))
            {
                group.Name = oldName;
                // An empty name is reverted silently; only a rejected non-empty name shows the
                // error. For example, with siblings A and B, renaming B to " A " trims to A; if
                // that is judged a duplicate, the name goes back to B and the message appears.
                if (!string.IsNullOrEmpty(name?.Trim()))
                {
                    ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("Device_GroupNameExists"), ResultType.Error, 3);
                }
            }
            else if (group.Name != oldName)
            {
                _deviceListService.RenameDeviceGroup(group, group.Name);
            }

            // Edit mode ends on every path, whether the name was accepted or reverted.
            SetEditingMode(group, false);
        }

        private string NewGroupName(TreeGroupItemModel parent)
        {
            var baseName = ResourceDictionaryManager.GetResource("Device_NewGroup");
            var index = 1;
            // Picks the lowest suffix not used by a sibling group. For example, if base1 and base3
            // exist, index stops at 2 and the result is base2; groups deeper in the tree are not
            // checked.
            while (parent.Children.Any(x => x.IsGroup && x.Name == baseName + index))
            {
                index++;
            }

            return baseName + index;
        }

        protected override void CreateDeviceContextMenu(TreeDeviceItemModel itemModel)
        {
            // A one-item list lets the single-device menu reuse the batch login, password and
            // logout implementations.
            var devices = new List<TreeDeviceItemModel> { itemModel };
            var contextMenu = new ContextMenu { Style = ResourceDictionaryManager.GetResourceObj<Style>("DefaultContextMenu") };
            // Login is offered only for Idle devices, and password change and logout only for
            // Online ones. Rename, resize and delete always appear.
            if (itemModel.Status == DeviceStatus.Idle)
            {
                contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Text_Device_Login"), new DelegateCommand<object>(_ => OnBatchLoginImpl(devices)), null, "LoginDrawingImage", null));
            }

            contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_Rename"), new DelegateCommand<object>(_ => ShowDialog(new RenameView(itemModel.DeviceModel))), null, "RightItemEditDrawingImage", null));
            contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_Resize"), new DelegateCommand<object>(_ => ShowDialog(new ResizeView(itemModel.DeviceModel))), null, null, null));
            if (itemModel.Status == DeviceStatus.Online)
            {
                contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Text_Device_ChangePassword"), new DelegateCommand<object>(_ => OnBatchChangePasswordImpl(devices)), null, "RightItemChangePwdDrawingImage", null));
                contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemLoginOut"), new DelegateCommand<object>(_ => ShowLogoutConfirm(() => OnBatchLogoutImpl(devices))), null, "RightItemLoginOutDrawingImage", null));
            }

            // Delete uses the shared DeviceDeleteCommand with the item as its parameter, unlike
            // the other entries, which capture the device in a new command.
            contextMenu.Items.Add(CreateTopMenuItem(ResourceDictionaryManager.GetResource("Device_RightItemDelete"), DeviceDeleteCommand, itemModel, "RightItemDeleteDrawingImage", null));
            DeviceContextItems = contextMenu;
        }

        protected override void OnAddDeviceAction()
        {
            var window = new SearchDeviceByIpView();
            var viewModel = (SearchDeviceByIpViewModel)window.DataContext;
            // The dialog's view model reports the chosen IPs through this callback; the add task
            // is started but not awaited.
            viewModel.ConfirmAction = ips =>
            {
                NLogHelper.LogInfo($"添加指定IP设备：{string.Join(",", ips)}");
                _ = _deviceListService.AddAppointIpDevices(ips);
            };
            ShowDialog(window);
        }

        private static void ShowDialog(Window window)
        {
            // Owner is set only when a loaded main window exists and is not the dialog itself,
            // since a window cannot own itself.
            if (Application.Current?.MainWindow is { IsLoaded: true } mainWindow && mainWindow != window)
            {
                window.Owner = mainWindow;
            }

            window.ShowDialog();
        }
    }
}
