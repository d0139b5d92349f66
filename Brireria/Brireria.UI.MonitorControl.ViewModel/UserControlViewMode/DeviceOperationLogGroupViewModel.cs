/*
 * Routes device-tree selection into one shared DeviceOperationLogBaseViewModel that holds the
 * device list, the selected device and the operation and alarm log lists. Picking a single device
 * adds it to DeviceList if no entry has its SN, then selects it. A multi-device selection clears
 * all three lists, refills the device list and selects its first entry. Navigation hooks forward
 * load and unload to the inner view model and pass the "index" and "isGroup" navigation parameters
 * to it, while IsDeviceNull tells the view when no device is chosen.
 */
using System.Collections.Generic;
using System.Linq;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.DeviceOperationLog;

namespace Brireria.UI.MonitorControl.ViewModel.UserControlViewMode
{
    public class DeviceOperationLogGroupViewModel : UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        public DeviceOperationLogGroupViewModel() : base(false)
        {
        }

        /// <summary>
        /// Created with the instance, so the navigation and tree handlers can call into it straight
        /// away.
        /// </summary>
        private DeviceOperationLogBaseViewModel _viewModel = new DeviceOperationLogBaseViewModel();

        public DeviceOperationLogBaseViewModel ViewModel
        {
            get => _viewModel;
            set => SetProperty(ref _viewModel, value);
        }
        
        /// <summary>
        /// True after the tree selection becomes null or the multi-selection list is null or empty;
        /// false once a device item is selected.
        /// </summary>
        private bool _isDeviceNull;

        public bool IsDeviceNull
        {
            get => _isDeviceNull;
            set => SetProperty(ref _isDeviceNull, value);
        }
        
        /// <summary>
        /// 当用户想回到此页面时调用
        /// </summary>
        /// <returns>返回true表示允许用户访问，否则用户无法访问</returns>
        public bool CanNavigatedAway()
        {
            // Returns true in every case, so this page never blocks navigation.
            return true;
        }

        /// <summary>
        /// 当用户从此页面离开时调用
        /// </summary>
        public void OnNavigatedAway()
        {
            // Runs the same inner unload as OnUnLoad below, but without the base class unload.
            this.ViewModel.OnUnLoad();
        }

        /// <summary>
        /// 当从其它页面导航到此页面时调用
        /// </summary>
        /// <param name="parameter">导航参数</param>
        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            // The inner view model is loaded before the parameters are applied, so the tab index
            // and group flag set below are not overwritten by the load.
            this.ViewModel.OnLoaded();
            if (parameter != null)
            {
                if (parameter.TryGetValue("index", out object index))
                {
                    // Unboxing cast: the stored value must be a boxed int, so a long or string
                    // under "index" throws InvalidCastException; {"index": 2} selects tab 2.
                    this.ViewModel.SelectedTabIndex = (int) index;
                }

                if (parameter.TryGetValue("isGroup", out object isGroup))
                {
                    this.ViewModel.IsGroup = (bool)isGroup;
                }
            }
        }

        /// <summary>
        /// 页面离开时调用
        /// </summary>
        public void OnPageHide()
        {
        }

        /// <summary>
        /// 页面可见时调用
        /// </summary>
        public void OnPageShow()
        {
        }
        
        public override void OnUnLoad()
        {
            this.ViewModel.OnUnLoad();
            // The inner view model is unloaded before the base class unload.
            base.OnUnLoad();
        }

        /// <summary>
        /// Tree items that are neither a device item nor null are ignored and leave every list as
        /// it was.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (model is TreeDeviceItemModel selectedDevice)
            {
                IsDeviceNull = false;

                // Captured before SelectDeviceModel is overwritten, because after the assignment
                // below the comparison would always be true.
                var sameDevice = this.ViewModel.SelectDeviceModel?.SN == selectedDevice.SN;

                // DeviceList gains at most one entry per SN through this path, so clicking the
                // same device twice adds it once.
                if (!this.ViewModel.DeviceList.Any(item => item.SN == selectedDevice.SN))
                {
                    this.ViewModel.DeviceList.Add(selectedDevice);
                }
                
                this.ViewModel.SelectDeviceModel = selectedDevice;

                if (sameDevice)
                {
                    // Reselecting the device already shown asks the inner view model to reload it
                    // explicitly.
                    this.ViewModel.RefreshSelectedDeviceIfCanLoad();
                }
            }
            else if (model == null)
            {
                IsDeviceNull = true;
                // A cleared tree selection empties the device and log lists and sets the selected
                // device to null.
                ApplyGroupDeviceList(null);
            }
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            base.OnTreeDeviceItemListSelectChanged(treeDeviceModelList);
            // A null list counts as empty, so IsDeviceNull is true for both null and Count == 0.
            IsDeviceNull = (treeDeviceModelList?.Count ?? 0) == 0;
            ApplyGroupDeviceList(treeDeviceModelList);
        }

        /// <summary>
        /// Replaces the whole group: clears the device, operation log and alarm log lists, then
        /// either selects the first new device or clears the selection.
        /// </summary>
        private void ApplyGroupDeviceList(List<TreeDeviceItemModel> treeDeviceModelList)
        {
            this.ViewModel.DeviceList.Clear();
            this.ViewModel.OperationLogList.Clear();
            this.ViewModel.AlarmLogList.Clear();
            
            if (treeDeviceModelList != null && treeDeviceModelList.Count > 0)
            {
                ListExtensions.TryAddAll(this.ViewModel.DeviceList, treeDeviceModelList);
                // The first device may be the one already shown; the setter then skips the
                // reload, so the cleared log is reloaded here.
                var sameDevice = Equals(this.ViewModel.SelectDeviceModel, this.ViewModel.DeviceList[0]);
                this.ViewModel.SelectDeviceModel = this.ViewModel.DeviceList[0];
                if (sameDevice)
                {
                    this.ViewModel.RefreshSelectedDeviceIfCanLoad();
                }
            }
            else
            {
                // With no devices the selection is cleared, so no stale device remains selected
                // over the emptied lists.
                this.ViewModel.SelectDeviceModel = null;
            }
        }
    }
}
