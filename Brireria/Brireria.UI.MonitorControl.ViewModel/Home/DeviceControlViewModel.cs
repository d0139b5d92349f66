/*
 * Hosts the device-control page and the child view models it binds to. A single device picked in
 * the tree becomes PlayControlService's device and starts a fold-screen read, and the end of that
 * read is mirrored onto FoldScreenBadge. Picking several devices only sets IsGroup. Navigating in
 * loads this view model first, then the network settings, network page and programs children;
 * navigating away unloads the children first. The fold-screen child is driven only by tree
 * selection.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using Brireria.Base.FrameRouter.ViewModel;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.MonitorControl.ViewModel.ControlChildVM;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.MonitorControl.ViewModel.Home
{
    /// <summary>
    /// 设备控制模块的页面：网络设置页签、网络页、设备上的节目、折叠屏面板与日志。各子视图模型自己跟随设备树；
    /// 这里把选中的设备交给折叠屏所用的 PlayControlService，并随页面进出加载、卸载子视图模型。
    /// </summary>
    public class DeviceControlViewModel : UiDeviceSelectedViewModel, IRouterViewModelLifecycle
    {
        private bool _isGroup;

        public DeviceControlViewModel() : base(false)
        {
            // The badge's retry re-runs the fold-screen read, and its outcome reaches the badge
            // through the IsLoading handler.
            FoldScreenBadge.RetryAction = () => _ = FoldScreen.LoadAsync();
            // FoldScreen is get-only, so this single subscription stays attached to the object
            // whose loads drive the badge.
            FoldScreen.PropertyChanged += OnFoldScreenPropertyChanged;
            // The task returned by OnApply is not awaited, so the command returns at once.
            ApplyCommand = new DelegateCommand<object>(_ => NetworkSettings.OnApply());
            ReadBackCommand = new DelegateCommand<object>(_ => NetworkSettings.OnReadBack());
        }

        public NetworkControlVM NetworkSettings { get; } = new NetworkControlVM();

        public NetWorkPageVM NetworkPage { get; } = new NetWorkPageVM();

        public MonitorHomeProgramViewModel Programs { get; } = new MonitorHomeProgramViewModel();

        public FoldScreenConfigViewModel FoldScreen { get; } = new FoldScreenConfigViewModel();

        /// <summary>
        /// 折叠屏读取中与读取失败的重试标记
        /// </summary>
        public ErrorUcvm FoldScreenBadge { get; } = new ErrorUcvm();

        public string NetworkSettingsTitle => NetworkSettings.GetTitle();

        public ICommand ApplyCommand { get; }

        public ICommand ReadBackCommand { get; }

        /// <summary>
        /// 设备树多选（日志页显示设备选择）
        /// </summary>
        public bool IsGroup
        {
            get => _isGroup;
            set => SetProperty(ref _isGroup, value);
        }

        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            // Any single selection leaves group mode, even when the item is not a device.
            IsGroup = false;
            if (model is TreeDeviceItemModel device)
            {
                // Nothing is set for a group or other non-device item, so the service keeps its
                // previous device.
                PlayControlService.Instance.SetDeviceModel(device.DeviceModel);
                FoldScreenBadge.SetWorking();
                // The read is not awaited. The badge was set to working just before, so the
                // IsLoading handler can settle it.
                _ = FoldScreen.LoadAsync();
            }
        }

        protected override void OnTreeDeviceItemListSelectChanged(List<TreeDeviceItemModel> treeDeviceModelList) => IsGroup = true;

        private void OnFoldScreenPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the change to not loading settles the badge, and IsError is read at that
            // moment.
            if (e.PropertyName == nameof(FoldScreenConfigViewModel.IsLoading) && !FoldScreen.IsLoading)
            {
                if (FoldScreen.IsError)
                {
                    FoldScreenBadge.SetFail();
                }
                else
                {
                    FoldScreenBadge.SetSuccess();
                }
            }
        }

        public void OnNavigatedTo(Dictionary<string, object> parameter = null)
        {
            OnLoaded();
            NetworkSettings.OnLoaded();
            NetworkPage.OnLoaded();
            Programs.OnLoaded();
        }

        public void OnNavigatedAway()
        {
            NetworkSettings.OnUnLoad();
            NetworkPage.OnUnLoad();
            Programs.OnUnLoad();
            // This view model unloads itself last, the reverse of OnNavigatedTo, where it loads
            // first.
            OnUnLoad();
        }

        public bool CanNavigatedAway() => true;

        public void OnPageShow()
        {
        }

        public void OnPageHide()
        {
        }
    }
}
