/*
 * Base for a settings tab of the device-control page. Derived pages supply the title and override
 * apply and read-back, whose defaults do nothing and report false.
 */
using System.Threading.Tasks;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 设备控制的一个设置页（如网络）：标题、应用、回读，并跟随设备树的选中项
    /// </summary>
    public abstract class AbsSettingControlViewModel : UiDeviceSelectedViewModel
    {
        protected AbsSettingControlViewModel() : base(false)
        {
        }

        /// <summary>
        /// 页签标题
        /// </summary>
        public abstract string GetTitle();

        /// <summary>
        /// 应用当前设置
        /// </summary>
        public virtual Task<bool> OnApply() => Task.FromResult(false);

        /// <summary>
        /// 从设备回读
        /// </summary>
        public virtual Task<bool> OnReadBack() => Task.FromResult(false);

        /// <summary>
        /// 选中的设备或分组变化
        /// </summary>
        public virtual void OnTreeItemModelChanged(TreeItemModel model)
        {
        }

        /// <summary>
        /// Hands each tree selection, whether a device or a group, to the public hook that derived
        /// pages override.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model) => OnTreeItemModelChanged(model);
    }
}
