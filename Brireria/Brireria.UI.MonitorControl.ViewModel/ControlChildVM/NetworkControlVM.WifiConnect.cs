/*
 * Wi-Fi handling for the network control view model: switching the device's Wi-Fi on or off,
 * turning it off through a command, reacting to the selected Wi-Fi list entry, and opening a login
 * dialog for secured networks. Device calls go through NetWorkService.Instance, and results come
 * back as callbacks. Those callbacks update the bound properties IsWifiOpen, IsWIFILoading,
 * IsWIFIBtnRotating and IsAPOpen, and the connect/disconnect visibility values. The toggle path
 * awaits SetWifiApStatusAsync(false) before SetWifiEnabledAsync. The grid handlers branch on
 * WifiConfigInfo.State and Security, and may ask for confirmation before connecting or opening the
 * login dialog.
 */
using brireria.Core.Device.Control.NetWork;
using brireria.Core.Device.Model.Protocol;
using Brireria.Base.Log;
using Brireria.Base.Utils.Helper;
using Brireria.Bll;
using Brireria.Bll.Device;
using Brireria.Bll.Model.Device;
using Brireria.UI.Common;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.MonitorControl.View.UserControlView;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Microsoft.Practices.Composite.Presentation.Commands;
using System;
using System.Linq;
using System.Windows;
using Window = System.Windows.Window;
using Application = System.Windows.Application;
using System.Windows.Input;
using System.Threading.Tasks;

namespace Brireria.UI.MonitorControl.ViewModel.ControlChildVM
{
    /// <summary>
    /// 网络
    /// </summary>
    public partial class NetworkControlVM : AbsSettingControlViewModel
    {
        /// <summary>
        /// Treats IsWifiOpen as the target state the UI has already set. If either awaited call
        /// throws, the busy flags are cleared and IsWifiOpen is inverted back; for example, a
        /// switch just turned on returns to off. The bool result of SetWifiEnabledAsync is ignored
        /// because failures are handled inside its callback.
        /// </summary>
        private async Task SetWifiEnabled()
        {
            try
            {
                NLogHelper.LogDebug("用户确认更改Wi-Fi开关");
                // Busy flags are set before the first await so the spinner shows for both calls.
                // They are cleared either in the callback of SetWifiEnabledAsync or in the catch
                // below.
                IsWIFILoading = true;
                IsWIFIBtnRotating = true;

                await SetWifiApStatusAsync(false);

                await SetWifiEnabledAsync();

            }
            catch (Exception ex)
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                IsWifiOpen = !IsWifiOpen;

                NLogHelper.LogError($"设置WiFi失败{ex.Message}");
            }
        }

        /// <summary>
        /// Wraps the callback-based SetWifiEnabled in a Task using a TaskCompletionSource. The
        /// awaited task completes only once the callback sets a result. With no device model it
        /// clears the busy flags and returns false without calling the device.
        /// </summary>
        private async Task<bool> SetWifiEnabledAsync()
        {
            TaskCompletionSource<bool> tsc = new TaskCompletionSource<bool>();
            if (NetWorkService.Instance.DeviceModel == null)
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                return false;
            }
            // IsWifiOpen is passed as the requested state, so it must already hold the new value
            // when this runs.
            NetWorkService.Instance.SetWifiEnabled(IsWifiOpen, result =>
            {
                IsWIFILoading = false;
                IsWIFIBtnRotating = false;
                if (result != null && result.IsSuccess)
                {
                    NLogHelper.LogDebug("设置WIFI开关成功");
                    // After a successful change, if the cached device config still reports
                    // WiFiApSwitch as true, the view's AP switch is cleared.
                    if (NetWorkService.Instance.DeviceModel?.SFConfig?.ConfigInfo.Network.WiFiApSwitch == true)
                    {
                        IsAPOpen = false;
                    }
                    // TrySetResult rather than SetResult, so a repeated callback does not throw on
                    // an already completed task.
                    tsc.TrySetResult(true);
                    return;
                }

                NLogHelper.LogDebug("设置WIFI开关失败");
                // Failure rolls the switch back to its previous position before any message is
                // shown.
                IsWifiOpen = !IsWifiOpen;
                // A null result is passed as code 0. When the helper returns true, no generic
                // popup is shown here.
                if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                {
                    tsc.TrySetResult(false);
                    return;
                }

                // Code -1004 shows the timeout message; every other failure shows the
                // return-error-code message. A null result gives a null Code, which is not -1004,
                // so it falls to the else branch.
                if (result?.Code == -1004)
                {
                    //错误Code：-1004
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                }
                else
                {
                    BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                        ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                }
                tsc.TrySetResult(false);
            }, null);
            return await tsc.Task;
        }


        /// <summary>
        /// Each get builds a new DelegateCommand whose CanExecute always returns true; the argument
        /// is forwarded unchanged.
        /// </summary>
        public ICommand IsCheckedClick
        {
            get
            {
                return new DelegateCommand<object>(e => OnDisplayWifiNetwork(e), e => true);
            }
        }


        /// <summary>
        /// Always requests Wi-Fi off and ignores arg. IsWifiOpen is set to false only after the
        /// device reports success. Unlike the toggle path, it sets no busy flags, does not roll
        /// back on failure, and checks this view model's DeviceModel rather than the service's.
        /// </summary>
        public void OnDisplayWifiNetwork(object arg)
        {
            if (DeviceModel != null)
            {
                NetWorkService.Instance.SetWifiEnabled(false, result =>
                {

                    if (result != null && result.IsSuccess)
                    {
                        NLogHelper.LogDebug("关闭WIFI成功");
                        IsWifiOpen = false;
                        return;
                    }
                    NLogHelper.LogDebug("关闭WIFI失败");
                    // Uses the same error mapping as SetWifiEnabledAsync: the helper first, then
                    // the -1004 timeout popup or the generic error-code popup.
                    if (TryShowWifiSubBoardApplyFailed(result?.Code ?? 0))
                    {
                        return;
                    }
                    if (result?.Code == -1004)
                    {
                        //错误Code：-1004
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                            ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetErrorTimeout"));
                    }
                    else
                    {
                        BatchOperationResultManager.Instance.ShowPopup(BatchOperationResultBox.OperationStatus.Failed,
                            ResourceDictionaryManager.GetResource("ScreenCtl_WIFI") + ResourceDictionaryManager.GetResource("ScreenCtl_SetReturnErrorCode"));
                    }
                }, null);
            }
        }

        /// <summary>
        /// New command per get, always executable; forwards to the selection handler.
        /// </summary>
        public ICommand DataGridSelectionChanged
        {
            get
            {
                return new DelegateCommand<object>(e => OnDataGridSelectionChanged(e), e => true);
            }
        }
        /// <summary>
        /// Chooses between the Disconnect and Connect buttons from WifiConfigInfo.State. Associated
        /// only shows Disconnect. Associating shows Connect and immediately calls TryConnect with
        /// empty password and empty security. Any other state shows Connect and either connects
        /// directly to an open network or goes through WIFILogin. Both of those paths are preceded
        /// by a confirmation dialog when IsSpecificConnection(2) is true.
        /// </summary>
        private void OnDataGridSelectionChanged(object obj)
        {
            // Does nothing when there is no current entry or the list is empty.
            if (WifiConfigInfo == null || WifiList.Count <= 0) return;

            if (WifiConfigInfo.State == AccessPointState.Associated)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
                return;
            }

            if (WifiConfigInfo.State == AccessPointState.Associating)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {

                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                    // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false,
                        "", result =>
                        {

                            if (result != null && result.IsSuccess)
                            {
                                //连接成功
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                                return;
                            }
                            //连接失败
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                        }, null);
                    return;
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    // Case-sensitive substring test: a Security value containing "NONE" counts as
                    // open and connects without a password; "none" would not match and would take
                    // the login path.
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        // 判断当前连接网络是否是指定网络
                        if (IsSpecificConnection(2))
                        {
                            // OK runs the connect with the entry's Security value; Cancel only
                            // logs. The return after showing the dialog keeps the direct connect
                            // below from also running.
                            ShowDialogWindow(DialogType.OK_CANCEL, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () =>
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                                    // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false,
                                        WifiConfigInfo.Security, result =>
                                        {

                                            if (result != null && result.IsSuccess)
                                            {
                                                //连接成功
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                                                return;
                                            }
                                            //连接失败
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                                        }, null);

                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                            return;
                        }
                        // No confirmation is required, so the open network is connected at once.
                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                        // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                        NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false,
                            WifiConfigInfo.Security, result =>
                            {

                                if (result != null && result.IsSuccess)
                                {
                                    //连接成功
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】成功");
                                    return;
                                }
                                //连接失败
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                            }, null);
                        return;
                    }
                    else
                    {
                        // 判断当前连接网络是否是指定网络
                        if (IsSpecificConnection(2))
                        {
                            // Secured network: OK opens the login dialog and Cancel only logs; the
                            // return stops the unconditional WIFILogin below.
                            ShowDialogWindow(DialogType.OK_CANCEL, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () => { WIFILogin(); }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                            return;
                        }
                        WIFILogin();
                    }
                }
            }
        }

        /// <summary>
        /// New command per get, always executable; forwards to the context-menu handler.
        /// </summary>
        public ICommand DataGridContextMenuCommand
        {
            get
            {
                return new DelegateCommand<object>(e => OnDataGridContextMenuCommand(e), e => true);
            }
        }
        /// <summary>
        /// Same state branching as OnDataGridSelectionChanged, with the security argument swapped.
        /// The Associating branch passes WifiConfigInfo.Security, while both open-network branches
        /// pass an empty security string.
        /// </summary>
        private void OnDataGridContextMenuCommand(object obj)
        {
            if (WifiConfigInfo == null || WifiList.Count <= 0) return;
            if (WifiConfigInfo.State == AccessPointState.Associated)
            {
                DisConnectVisibleValue = Visibility.Visible;
                ConnectVisibleValue = Visibility.Collapsed;
                return;
            }
            if (WifiConfigInfo.State == AccessPointState.Associating)
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                    // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                    NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false,
                        WifiConfigInfo.Security, result =>
                        {

                            if (result != null && result.IsSuccess)
                            {
                                //连接成功
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                                return;
                            }
                            //连接失败
                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】失败");
                        }, null);
                    return;
                }
            }
            else
            {
                DisConnectVisibleValue = Visibility.Collapsed;
                ConnectVisibleValue = Visibility.Visible;
                if (WifiConfigInfo != null)
                {
                    if (WifiConfigInfo.Security.Contains("NONE"))
                    {
                        // 判断当前连接网络是否是指定网络
                        if (IsSpecificConnection(2))
                        {
                            // Confirmation before switching to an open network; only OK triggers
                            // TryConnect.
                            ShowDialogWindow(DialogType.OK_CANCEL, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () =>
                                {
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】开始");
                                    // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                                    NetWorkService.Instance.TryConnect(WifiConfigInfo?.Name, "", false, "",
                                        result =>
                                        {

                                            if (result != null && result.IsSuccess)
                                            {
                                                //连接成功
                                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                                                return;
                                            }
                                            //连接失败
                                            NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                                        }, null);

                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                            return;
                        }
                        NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】开始");
                        // 连接指定WiFi，如果当前不是该wifi，则切换网络，否则不操作
                        NetWorkService.Instance.TryConnect(WifiConfigInfo.Name, "", false, "",
                            result =>
                            {

                                if (result != null && result.IsSuccess)
                                {
                                    //连接成功
                                    NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo?.Name}】成功");
                                    return;
                                }
                                //连接失败
                                NLogHelper.LogDebug($"连接WIFI【{WifiConfigInfo.Name}】失败");
                            }, null);
                        return;
                    }
                    else
                    {
                        // 判断当前连接网络是否是指定网络
                        if (IsSpecificConnection(2))
                        {
                            // Confirmation before opening the login dialog for a secured network.
                            ShowDialogWindow(DialogType.OK_CANCEL, ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarning"),
                                ResourceDictionaryManager.GetResource("ScreenCtl_WIFIChangeWarningmsg"), () =>
                                {
                                    WIFILogin();
                                }, () =>
                                {
                                    NLogHelper.LogDebug("用户取消登录");
                                });
                            return;
                        }
                        WIFILogin();
                    }
                }
            }
        }
        /// <summary>
        /// Opens the modal login window only for an entry that is not already Associated. The
        /// window is sized to the main window and centered on it. The SSID is captured in a local
        /// when the window opens, so the start and end callbacks find the list entry by that name
        /// even if WifiConfigInfo changes while the dialog is up.
        /// </summary>
        private void WIFILogin()
        {
            if (WifiConfigInfo != null && WifiConfigInfo.State != AccessPointState.Associated)
            {
                string ssid = WifiConfigInfo.Name;
                NLogHelper.LogDebug("用户确认登录");
                WifiLogin wifiLogin = new WifiLogin()
                {
                    Owner = Application.Current.MainWindow,
                    ResizeMode = ResizeMode.CanResize,
                    Width = Application.Current.MainWindow.ActualWidth,
                    Height = Application.Current.MainWindow.ActualHeight
                };
                // Direct cast, so a window whose DataContext is not a WifiLoginViewModel throws
                // InvalidCastException here.
                WifiLoginViewModel wifiLoginViewModel = (WifiLoginViewModel)wifiLogin.DataContext;
                wifiLoginViewModel.UpdateScreenInfo(WifiConfigInfo);
                // The connect-state subscription is registered only when DeviceModel is a
                // TreeDeviceItemModel, keyed by its inner DeviceModel.Sn.
                if (DeviceModel is TreeDeviceItemModel de)
                {
                    wifiLoginViewModel.RegisterWifiConnectStateSubscription(de.DeviceModel.Sn);
                }
                wifiLoginViewModel.StartConnAction = () =>
                {
                    // Matches by exact, case-sensitive name. With duplicate names, only the first
                    // entry gets the connecting indicator; with no match, nothing changes.
                    var model = WifiList.FirstOrDefault(r => ssid.Equals(r.Name));
                    if (model != null)
                    {
                        model.ConnectingVisibility = true;
                    }
                };
                wifiLoginViewModel.EndConnAction = () =>
                {
                    var model = WifiList.FirstOrDefault(r => ssid.Equals(r.Name));
                    if (model != null)
                    {
                        model.ConnectingVisibility = false;
                    }
                };
                wifiLogin.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // ShowDialog blocks until the login window closes, so the following return runs
                // only afterwards.
                wifiLogin.ShowDialog();
                return;
            }
            // Reached when there is no current entry or it is already Associated.
            NLogHelper.LogDebug("WIFI未选中或已连接");
        }


        /// <summary>
        /// New command per get, always executable; forwards its argument to
        /// OnMenuItemSelectedCommand.
        /// </summary>
        public ICommand MenuItemSelectedCommand
        {
            get
            {
                return new DelegateCommand<object>(e => OnMenuItemSelectedCommand(e), e => true);
            }
        }
    }
}
