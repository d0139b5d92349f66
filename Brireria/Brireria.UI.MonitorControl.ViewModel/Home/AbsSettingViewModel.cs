/*
 * Base for home-page view models that follow the device tree. A single selection is reduced to its
 * device model and stored in apc, and a multi-selection is passed on as a list of device items. An
 * override of OnUpdateDeviceModel that skips the base call leaves apc unchanged.
 */
using System.Collections.Generic;
using brireria.Core.Device.Model.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 设备控制首页上跟随设备树的视图模型：单选设备交给 OnUpdateDeviceModel（分组或空白为 null），
    /// 多选交给 OnUpdateTreeDeviceModelList
    /// </summary>
    public abstract class AbsSettingViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// 当前设备
        /// </summary>
        protected DeviceModel? apc;

        protected AbsSettingViewModel() : base(false)
        {
        }

        protected virtual void OnUpdateDeviceModel(DeviceModel? deviceModel)
        {
            apc = deviceModel;
        }

        public virtual void OnUpdateTreeDeviceModelList(List<TreeDeviceItemModel>? treeDeviceModelList)
        {
        }

        /// <summary>
        /// A selected group or any other non-device item yields null, which clears apc.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model) => OnUpdateDeviceModel((model as TreeDeviceItemModel)?.DeviceModel);

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList) => OnUpdateTreeDeviceModelList(treeDeviceModelList);
    }
}
